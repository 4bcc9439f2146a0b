/*
 * An attribute whose Key string is set as a named argument.
 */
using System;
namespace DRARITEC
{
    public class NiniFieldAttribute :Attribute
    {
        public string Key;

        public NiniFieldAttribute(){}
    }
}

/*
 * Builds exception messages from a format string and arguments, turning each argument into text
 * before formatting. Nested exceptions become their log message and other values their ToString
 * result, so a bad argument or format string yields readable message text instead of a second
 * exception at the throw site.
 */
using System;
using System.Runtime.Serialization;

namespace DRARITEC
{
    /// <summary>
    /// Exception with a formatted message
    /// </summary>
    [Serializable()]
    public class ExceptionFmt : Exception
    {
        public ExceptionFmt() { }
        public ExceptionFmt( string fmt, params object[] args)
            : base(FormatException(fmt, args)) { }
        public ExceptionFmt(System.Exception inner_exception, string fmt, params object[] args)
            : base(FormatException(fmt, args), inner_exception) { }
        /// <summary>
        /// Used by deserialization to rebuild the exception, message included, from the serialized
        /// data.
        /// </summary>
        public ExceptionFmt( SerializationInfo info, StreamingContext context) : base (info, context) { }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
        }

        // ------------------------------------------------------
        // Static util functions
        // ------------------------------------------------------

        protected static string FormatException( string fmt, params object[] args)
        {
            // Rewrites the caller's args array in place, so after construction each element is a
            // string. A null element makes ToString throw, and it is replaced by the placeholder
            // text below.
            for(int i=0; i < args.Length ; i++)
            {
                if(args[i] is Exception)
                    args[i] = Log.GetExceptionMessage(args[i] as Exception);
                else
                {
                    try
                    {
                        args[i] = args[i].ToString();
                    }
                    catch
                    {
                        args[i] = "[Error converting argument]";
                    }
                }
            }
            // A bad format string, such as "{2}" with only two arguments, yields an explanatory
            // message rather than an exception.
            try
            {
                return string.Format( fmt, args);
            }
            catch(Exception x)
            {
                return "ExceptionFmt error: Unable to format exception: "+ x.Message;
            }
        }
    }
}

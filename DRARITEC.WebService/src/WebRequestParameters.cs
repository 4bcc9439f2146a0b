/*
 * Name-to-value map of request parameters: Add overwrites an existing name, so the last value
 * wins, and reading an absent name through the indexer raises an error naming the required
 * parameter.
 */
using System;
using System.Collections.Generic;

namespace DRARITEC.WebService
{
    [Serializable]
    public class WebRequestParameters
    {
        private readonly Dictionary<string, string> param = new Dictionary<string, string>();

        public Dictionary<string, string> Params
        {
            get { return param; }
        }

        public string this[string name]
        {
            get
            {
                // A missing key becomes an ExceptionFmt saying the parameter must be specified;
                // IsPresent tests for a name without throwing.
                try
                {
                    return param[name];
                }
                catch
                {
                    throw new ExceptionFmt("Parameter {0} must be specified", name);
                }
            }
        }

        public bool IsPresent(string name)
        {
            return param.ContainsKey(name);
        }

        public void Add(string key, string value)
        {
            param[key] = value;
        }
    }
}

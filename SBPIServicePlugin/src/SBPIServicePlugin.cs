/*
 * Takes a method name and JSON-encoded parameters, dispatches on the name, and reports back
 * through events rather than return values. Result carries the text reply, SetError the message
 * for an unrecognised method, and LogMessage a trace line at the start of each call.
 * SetConfiguration only logs and parses its input.
 */
using System;
using System.Json;
using System.Reflection;

namespace SBPIServicePlugin
{
    interface ISBPIServicePlugin
    {
        void SetConfiguration(string parameters);
        void HandleRequest(string method, string parameters);
    }

    /// <summary>
    /// Values reach LogMessage cast to uint.
    /// </summary>
    enum LogLevel
    {
        LOG_FATAL = 0,
        LOG_WARNING = 1,
        LOG_INFO = 2,
        LOG_SYSTEM = 3,
        LOG_DEBUG = 4,
        LOG_TRACE = 5
    }

    public class Callbacks
    {
        public delegate void ResultDelegate(string result);

        public delegate void SetErrorCodeDelegate(uint code);

        public delegate void SetErrorDelegate(string message);

        public delegate void LogMessageDelegate(uint level, string message);
    }

    public class SBPIServicePlugin : Callbacks, ISBPIServicePlugin
    {
        /// <summary>
        /// Each event starts with an empty handler, so raising it with no subscriber does not throw
        /// a NullReferenceException.
        /// </summary>
        public event ResultDelegate Result = delegate { };
        public event SetErrorCodeDelegate SetErrorCode = delegate { };
        public event SetErrorDelegate SetError = delegate { };
        public event LogMessageDelegate LogMessage = delegate { };

        public SBPIServicePlugin() { }

        public void SetConfiguration(string parameters)
        {
            LogMessage((uint)LogLevel.LOG_TRACE, MethodBase.GetCurrentMethod().Name);
            // JsonValue.Parse throws on malformed JSON.
            JsonValue jsonParameters = JsonValue.Parse(parameters);
        }

        public void HandleRequest(string method, string parameters)
        {
            LogMessage((uint)LogLevel.LOG_TRACE, MethodBase.GetCurrentMethod().Name + " - method = " + method);
            JsonValue jsonParameters = JsonValue.Parse(parameters);

            if (method == "DoSomething") {
                // ToString serialises each value as JSON, so a string such as abc appears in the
                // reply with its quotes.
                JsonValue myNumber = jsonParameters["myNumber"];
                JsonValue myFloat = jsonParameters["myFloat"];
                JsonValue myString = jsonParameters["myString"];
                String results = "Example User SBPI Plugin in C#. DoSomething received a parameter: myNumber = " + myNumber.ToString() + ", myFloat = " + myFloat.ToString() + ", myString = " + myString.ToString();
                Result(results);
                return;
            } else if (method == "DoSomethingToElement"){
                // The explicit cast yields the bare string text, without the quotes ToString would
                // add.
                String elementGUID = (String)jsonParameters["elementGUID"];
                Result("Example User SBPI Plugin in C#. 'DoSomething' to element with GUID: " + elementGUID);
                return;
            }

            //error handling if no valid method
            SetError("Unknown method: " + method);
        }
    }
}

/*
 * Declares the operations an integration plugin exposes, the delegate signatures for errors, log
 * messages and properties, and a log level enum. Every interface member takes one string and
 * returns void, so nothing comes back through the interface itself.
 */
using System;

namespace SBPIIntegrationPlugin
{
    interface ISBPIIntegrationPlugin
    {
        // This method is used to set the config of the plugin.
        void SetConfiguration(string parameters);

        // This method will set the plugins Authorization state.
        void SetAuthorisation(string parameters);

        // Get the Authorisation details.
        void GetAuthorisationDetails(string parameters);

        /// <summary>
        /// PostOAuthCode and RefreshOAuthToken take one named value each, where every other member
        /// takes a general parameters string.
        /// </summary>
        void PostOAuthCode(string code);

        void RefreshOAuthToken(string refreshToken);

        void GetMenuList(string parameters);

        void GetItemList(string parameters);

        void GetItem(string parameters);

        void GetItems(string parameters);

        void GetItemNotes(string parameters);

        void GetItemDiscussion(string parameters);

        void PostNewItem(string parameters);

        void PostUpdateItem(string parameters);

        void PostUpdateItemNotes(string parameters);

        void PostNewDiscussion(string parameters);

        void CreateWebEAHyperlink(string parameters);

        void GetDefaultTypeMapping(string parameters);

        void GetDefaultFieldMapping(string parameters);

        void GetTypes(string parameters);

        void GetFields(string parameters);

        void GetIcon(string parameters);

        void GenericRequest(string parameters);
    }

    public delegate void SetErrorDelegate(string message);

    /// <summary>
    /// level is uint while LogLevel is based on int, so passing a LogLevel value here needs an
    /// explicit cast.
    /// </summary>
    public delegate void LogMessageDelegate(uint level, string message);

    public delegate void SetErrorCodeDelegate(uint code);

    public delegate void AddPropertyDelegate(int index, string id, string value);

    public delegate void AddBinaryPropertyDelegate(int index, Byte[] data, UInt32 size);

    enum LogLevel : int
    {
        LOG_FATAL = 0,
        LOG_WARNING = 1,
        LOG_INFO = 2,
        LOG_SYSTEM = 3,
        LOG_DEBUG = 4,
        LOG_TRACE = 5,
        /// <summary>
        /// The other members run from 0 to 5 in steps of one; SEND_TO_EA stands apart at 100,
        /// outside that range.
        /// </summary>
        SEND_TO_EA = 100,
    };
}

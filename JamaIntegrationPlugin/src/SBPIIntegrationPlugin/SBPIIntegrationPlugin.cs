/*
 * Connects a host program to a REST server that holds projects and items, using Basic credentials.
 * Results go back to the host one row at a time through the AddProperty event, whose first
 * argument is the row index. SetConfiguration has to run first, because it sets the base url, the
 * credentials and the item-type list that every later call uses. Menu and item listings below the
 * project level go through UpdateData. UpdateData caches one container's items in Ioriginaldata
 * and data and rewrites user and type ids to names. The single-item getters only read that cache,
 * and most failures are reported through SetError and LogMessage instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;
using JamaIntegrationPlugin;
using System.Text.RegularExpressions;

namespace SBPIIntegrationPlugin
{
    /// <summary>
    /// Each instance keeps its own cache, lookups and flags between host calls. The encoded
    /// credentials are static, so all instances share them, and so does the static
    /// AddUpdateMethodAPI.
    /// </summary>
    public class SBPIIntegrationPlugin : ISBPIIntegrationPlugin
    {
        /// <summary>
        /// Holds the complete listing from the most recent GetResponse call. GetItem, GetItems,
        /// GetItemNotes, GetItemDiscussion and the parent-name lookup all search it. Any
        /// GetResponse call replaces it, including the two made by PostNewItem.
        /// </summary>
        List<JamaIntegrationPlugin.CommonClasses.ItemsDatum> Ioriginaldata = new List<JamaIntegrationPlugin.CommonClasses.ItemsDatum>();

        /// <summary>
        /// Holds the part of the listing whose parent is the current container. Its createdBy,
        /// modifiedBy and itemType values are rewritten to names, and UpdateData emits its rows
        /// from this list.
        /// </summary>
        List<JamaIntegrationPlugin.CommonClasses.ItemsDatum> data = new List<JamaIntegrationPlugin.CommonClasses.ItemsDatum>();

        /// <summary>
        /// Holds the users fetched once per instance. They are matched against createdBy and
        /// modifiedBy by comparing the user id as a string.
        /// </summary>
        List<JamaIntegrationPlugin.CommonClasses.UserField> users = new List<JamaIntegrationPlugin.CommonClasses.UserField>();

        /// <summary>
        /// Holds the projects read by a level-1 GetMenuList call. GetPropertyforItem reads it to
        /// name an item's parent project, so before such a call that lookup finds nothing.
        /// </summary>
        List<JamaIntegrationPlugin.CommonClasses.ProjectDatum> originaldata = new List<JamaIntegrationPlugin.CommonClasses.ProjectDatum>();
        /// <summary>
        /// Holds the server's item types. UpdateData uses them to map a numeric itemType to its
        /// typeKey, and GetTypes and GetDefaultTypeMapping list them.
        /// </summary>
        List<JamaIntegrationPlugin.CommonClasses.ItemTypesDatum> listItemTypes = new List<JamaIntegrationPlugin.CommonClasses.ItemTypesDatum>();

        /// <summary>
        /// Maps a typeKey to an EAType and an EATechnology. Items whose EAType is "Package" appear
        /// as folders in the menu, and all other mapped types appear in item lists.
        /// </summary>
        List<JamaIntegrationPlugin.CommonClasses.EAItemTypeWithTechnology> ItemObjectMapping = new List<JamaIntegrationPlugin.CommonClasses.EAItemTypeWithTechnology>();

        /// <summary>
        /// Holds the last page read by GetResponse. The paging loop's exit condition reads it after
        /// each request.
        /// </summary>
        private JamaIntegrationPlugin.JamaVm.ItemsVm itemsPage;
        private JamaIntegrationPlugin.JamaVm.UserResponse userResponse;
        /// <summary>
        /// Holds Base64 of "username:password" encoded as ISO-8859-1. Every request sends it as
        /// "Basic " plus this value.
        /// </summary>
        private static string encoded = "";
        /// <summary>
        /// Holds the base address, which always ends with "/" once set. It stays empty until
        /// SetConfiguration succeeds, and GetTypes checks for that.
        /// </summary>
        private string url = "";

        /// <summary>
        /// Each event starts with an empty delegate, so raising it never needs a null check, even
        /// when the host has not subscribed.
        /// </summary>
        public event AddPropertyDelegate AddProperty = delegate (int index, String id, String value) { return; };
        public event AddBinaryPropertyDelegate AddBinaryProperty = delegate (int index, byte[] data, uint size) { return; };
        public event SetErrorCodeDelegate SetErrorCode = delegate (uint code) { return; };
        public event SetErrorDelegate SetError = delegate (String message) { return; };
        public event LogMessageDelegate LogMessage = delegate (uint level, String message) { return; };

        /// <summary>
        /// Caches picklist option id to option name. GetPriority fills it, and entries stay for the
        /// lifetime of the instance.
        /// </summary>
        Dictionary<String, String> Priority = new Dictionary<string, string>();
        /// <summary>
        /// Holds the id of the container from the latest menu or item call. At levels above 2 it is
        /// an item id, not a project id.
        /// </summary>
        private int CurrentProjectID;
        /// <summary>
        /// These are the two flags described in UpdateData. Both start as false.
        /// </summary>
        private bool isMenu, isItem = false;
        /// <summary>
        /// Holds the "level/id" key of the container that data was last built for. It starts empty,
        /// so the first UpdateData call always fetches.
        /// </summary>
        private string dataContainer = "";

        /// <summary>
        /// Returns a fresh instance with empty caches. Only the static credentials carry over from
        /// other instances.
        /// </summary>
        public SBPIIntegrationPlugin CreatePlugin()
        {
            return new SBPIIntegrationPlugin();
        }

        /// <summary>
        /// Expects JSON with serverName, serverProtocol, username and password. The protocol and
        /// the name are joined with "://", and a trailing slash is added if it is missing, so every
        /// later REST path is appended without a leading slash.
        /// </summary>
        public void SetConfiguration(String parameters)
        {
            try
            {
                LogMessage((uint)LogLevel.LOG_TRACE, MethodInfo.GetCurrentMethod().Name);
                JObject _jsonResult = JObject.Parse(parameters);
                string serverName = (_jsonResult["serverName"])?.ToString();
                string serverProtocol = (_jsonResult["serverProtocol"])?.ToString();
                string username = (_jsonResult["username"])?.ToString();
                string password = (_jsonResult["password"])?.ToString();
                url = serverProtocol + "://" + serverName;

                if (!url.EndsWith("/"))
                {
                    url = url + "/";
                }
                // These ServicePointManager settings apply to the whole process and not just this
                // plugin. They enable TLS 1.0 through 1.2 for the HttpWebRequest calls made later.
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                ServicePointManager.UseNagleAlgorithm = false;
                // Encode username and password
                encoded = Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(username + ":" + password));
                // The type list is loaded here once. GetTypes loads it again only if it is still
                // empty.
                listItemTypes = getItemTypes(url, encoded);
                // UpdateData, GetTypes and GetDefaultTypeMapping match this mapping's typeKey
                // values against the server's item types.
                ItemObjectMapping = JamaIntegrationPlugin.CommonClasses.EAItemType();
            }
            catch (Exception e)
            {
                // A failure is reported to the host rather than thrown. url may already be set
                // even though the type list was not loaded.
                SetError(e.Message);
                LogMessage((uint)LogLevel.LOG_WARNING, e.Message);
            }
        }

        /// <summary>
        /// Replaces only the shared credentials; url and the cached lists stay as they are. Invalid
        /// JSON is not caught here and reaches the host.
        /// </summary>
        public void SetAuthorisation(String parameters)
        {
            LogMessage((uint)LogLevel.LOG_TRACE, MethodInfo.GetCurrentMethod().Name);
            JObject _jsonResult = JObject.Parse(parameters);
            string username = (_jsonResult["username"])?.ToString();
            string password = (_jsonResult["password"])?.ToString();
            string accessToken = (_jsonResult["accessToken"])?.ToString();
            encoded = Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(username + ":" + password));
        }

        /// <summary>
        /// Only logs the call and emits no rows.
        /// </summary>
        public void GetAuthorisationDetails(String parameters)
        {
            LogMessage((uint)LogLevel.LOG_TRACE, MethodInfo.GetCurrentMethod().Name);
        }

        /// <summary>
        /// Every call reports failure. All requests in this class authenticate with the Basic
        /// credentials in encoded.
        /// </summary>
        public void PostOAuthCode(String code)
        {
            LogMessage((uint)LogLevel.LOG_TRACE, MethodInfo.GetCurrentMethod().Name);
            SetError("OAuth authorisation failed");
        }

        /// <summary>
        /// Also always reports failure, for the same reason as PostOAuthCode.
        /// </summary>
        public void RefreshOAuthToken(String refreshToken)
        {
            LogMessage((uint)LogLevel.LOG_TRACE, MethodInfo.GetCurrentMethod().Name);
            SetError("OAuth authorisation failed");
        }

        /// <summary>
        /// At level 1 this lists projects. At any other level it lists the Package-typed items of
        /// currentID through UpdateData with isMenuData set to true.
        /// </summary>
        public void GetMenuList(String parameters)
        {
            try
            {
                LogMessage((uint)LogLevel.LOG_TRACE, MethodInfo.GetCurrentMethod().Name);
                JObject _jsonResult = JObject.Parse(parameters);
                JamaIntegrationPlugin.JamaVm.ProjectVm _jResult = null;


                // A missing level key throws a NullReferenceException here, which is caught and
                // reported below.
                uint level = uint.Parse((_jsonResult["level"]).ToString());
                int Folderindex = 0;
                if (level == 1)
                {
                    try
                    {
                        // Unlike item listings, projects are read with a single request that
                        // carries no startAt or maxResults parameters.
                        using (var sr = GetStreamReader(url + "rest/v1/projects"))
                        {

                            _jResult = JsonConvert.DeserializeObject<JamaIntegrationPlugin.JamaVm.ProjectVm>(sr.ReadToEnd());

                        }
                    }
                    catch (Exception ex)
                    {
                        SetError(ex.Message);
                    }
                    originaldata = _jResult.data;
                    // Only projects with parent 0 are listed, so they count as the top level. A
                    // failed request leaves _jResult null, and the line above then throws into
                    // the outer catch.
                    List<JamaIntegrationPlugin.CommonClasses.ProjectDatum> filterData = originaldata.Where(Objrow => Objrow.parent == 0).ToList();
                    // Folderindex is incremented after every row except the last, so it always
                    // equals i. For example, three top-level projects give rows 0, 1 and 2, and no
                    // projects give no rows.
                    for (int i = 0; i < filterData.Count; i++)
                    {
                        var d = filterData[i];
                        AddProperty(Folderindex, "id", d.id.ToString());
                        AddProperty(Folderindex, "name", d.fields.name);
                        if (i != filterData.Count - 1)
                        {
                            Folderindex++;
                        }

                    }

                }
                else
                {
                    // A missing currentID becomes the null string, which Convert.ToInt32 turns
                    // into 0.
                    CurrentProjectID = Convert.ToInt32((_jsonResult["currentID"])?.ToString());
                    UpdateData(CurrentProjectID, level, true);
                    // isMenu is set after the fetch so that a following GetItemList for the same
                    // container reuses the list. If an item call came first, the pair is complete
                    // now and both flags are cleared. Either order therefore shares one fetch.
                    isMenu = true;
                    if (isMenu == true && isItem == true)
                    {
                        isItem = false;
                        isMenu = false;
                    }

                }
            }
            catch (Exception e)
            {
                SetError(e.Message);
                LogMessage((uint)LogLevel.LOG_WARNING, e.Message);
            }
        }

        /// <summary>
        /// Emits the non-Package items of currentID. With no currentID, or at level 1, it emits
        /// nothing and reports no error.
        /// </summary>
        public void GetItemList(String parameters)
        {

            try
            {
                LogMessage((uint)LogLevel.LOG_TRACE, MethodInfo.GetCurrentMethod().Name);
                JObject _jsonResult = JObject.Parse(parameters);

                _jsonResult.TryGetValue("currentID", out JToken currentID);
                if (!string.IsNullOrEmpty(currentID?.ToString()))
                {
                    // A missing level becomes an empty string through Convert.ToString, and
                    // uint.Parse then throws into the catch below.
                    UInt32 level = uint.Parse(Convert.ToString((_jsonResult["level"])));
                    CurrentProjectID = Convert.ToInt32(_jsonResult["currentID"]);
                    if (level > 1)
                    {

                        UpdateData(CurrentProjectID, level, false);
                        // This is the counterpart of isMenu in GetMenuList. Whichever call comes
                        // second in a pair clears both flags.
                        isItem = true;
                        if (isMenu == true && isItem == true)
                        {
                            isItem = false;
                            isMenu = false;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                SetError(e.Message);
                LogMessage((uint)LogLevel.LOG_WARNING, e.Message);
            }
        }


        /// <summary>
        /// Writes one list row for an item by reflecting over ItemsDatum. itemType is written under
        /// the key "type", and the fields and location objects are expanded into one key per
        /// property. A property named "type" is skipped, and every other property keeps its own
        /// name. A link to the item is added at the end.
        /// </summary>
        private void GetProperties(JamaIntegrationPlugin.CommonClasses.ItemsDatum d, int index)
        {
            try
            {
                PropertyInfo[] properties = typeof(JamaIntegrationPlugin.CommonClasses.ItemsDatum).GetProperties();
                if (properties.Count() > 0)
                {
                    string Data = "";
                    foreach (var property in properties)
                    {
                        var obj = d.GetType().GetProperty(property.Name).GetValue(d, null);
                        // The property names are compared in lower case, so any casing of
                        // itemType, fields or location is matched.
                        if (property.Name.ToLower() == "itemtype")
                        {
                            Data = "type";
                        }
                        else if (property.Name.ToLower() == "fields")
                        {
                            PropertyInfo[] fieldsproperty = typeof(JamaIntegrationPlugin.CommonClasses.ItemFields).GetProperties();
                            var fields = d.fields;
                            foreach (PropertyInfo fieldproperty in fieldsproperty)
                            {
                                // A null field value is written as an empty string rather than
                                // being skipped, so every ItemFields property appears in every
                                // row.
                                var fieldsobj = fields.GetType().GetProperty(fieldproperty.Name).GetValue(fields, null);
                                AddProperty(index, fieldproperty.Name, fieldsobj == null ? "" : fieldsobj + "");
                            }
                        }
                        else if (property.Name.ToLower() == "location")
                        {
                            PropertyInfo[] locationproperty = typeof(JamaIntegrationPlugin.CommonClasses.Location).GetProperties();
                            var location = d.location;
                            foreach (PropertyInfo locationpro in locationproperty)
                            {
                                var locationobj = location.GetType().GetProperty(locationpro.Name).GetValue(location, null);
                                AddProperty(index, locationpro.Name, locationobj == null ? "" : locationobj + "");
                            }
                        }
                        else if (property.Name.ToLower() != "type")
                        {
                            Data = property.Name;
                        }

                        if (Data != "")
                        {
                            // obj is not null-checked. A null plain property throws here, which
                            // ends the row early, so the url and any later properties are not
                            // written.
                            AddProperty(index, Data, obj.ToString());
                        }
                        // Data is reset on each pass so that the fields and location branches,
                        // which set no Data, never write the previous property again.
                        Data = "";
                    }
                }

                // Builds a browser link from the base url, the item id and its project.
                AddProperty(index, "url", $@"{url}perspective.req#/containers/{d.id}?projectId={d.project}");
            }
            catch (Exception e)
            {
                SetError(e.Message);
                LogMessage((uint)LogLevel.LOG_WARNING, e.Message);
            }
        }

        /// <summary>
        /// Reads only the cache of the last container fetched. An id that is not in it gives a null
        /// item, and GetPropertyforItem then writes nothing.
        /// </summary>
        public void GetItem(String parameters)
        {
            try
            {
                LogMessage((uint)LogLevel.LOG_TRACE, MethodInfo.GetCurrentMethod().Name);
                JObject _jsonResult = JObject.Parse(parameters);

                _jsonResult.TryGetValue("itemID", out JToken itemID);
                var data = Ioriginaldata.Where(Objrow => Objrow.id == Convert.ToInt32(itemID)).FirstOrDefault();
                int Folderindex = 0;
                // A single item is always written as row 0.
                GetPropertyforItem(data, Folderindex);

            }
            catch (Exception e)
            {
                SetError(e.Message);
                LogMessage((uint)LogLevel.LOG_WARNING, e.Message);
            }
        }

        /// <summary>
        /// This emits the full detail row for one item. The project property is skipped, priority
        /// is resolved to its option name, description has its HTML tags removed, and location is
        /// reduced to the parent's name. An exception is reported through SetError, and a partly
        /// written row can remain.
        /// </summary>
        private void GetPropertyforItem(JamaIntegrationPlugin.CommonClasses.ItemsDatum data, int index)
        {
            try
            {
                if (data != null)
                {
                    // A null location or parent throws here, before any property of the row is
                    // written.
                    int project = data.location.parent.project;

                    PropertyInfo[] properties = typeof(JamaIntegrationPlugin.CommonClasses.ItemsDatum).GetProperties();
                    if (properties.Count() > 0)
                    {
                        string Data = "";
                        foreach (var property in properties)
                        {
                            // The project property is never written in a detail row.
                            if (new List<string>(new string[] { "project" }).Contains(property.Name.ToLower()) == false)
                            {
                                var obj = data.GetType().GetProperty(property.Name).GetValue(data, null);
                                if (property.Name.ToLower() == "itemtype")
                                {
                                    Data = "type";
                                }
                                else if (property.Name.ToLower() == "fields")
                                {
                                    PropertyInfo[] fieldsproperty = typeof(JamaIntegrationPlugin.CommonClasses.ItemFields).GetProperties();
                                    var fields = data.fields;
                                    foreach (PropertyInfo fieldproperty in fieldsproperty)
                                    {
                                        var fieldsobj = fields.GetType().GetProperty(fieldproperty.Name).GetValue(fields, null);
                                        // priority holds a picklist option id. A cached id is
                                        // written as its name right away. Otherwise GetPriority
                                        // fetches the name and the lookup is tried again. For
                                        // example, an uncached "7" leads to one request, and later
                                        // items with "7" use the cache. If the fetch fails, no
                                        // priority key is written.
                                        if (fieldproperty.Name == "priority")
                                        {
                                            // An empty or null priority writes nothing at all, not
                                            // even an empty value.
                                            if (fieldsobj != null && (fieldsobj).ToString() != "")
                                            {
                                                if (Priority.ContainsKey(fieldsobj?.ToString()))
                                                {
                                                    AddProperty(index, fieldproperty.Name, Priority[fieldsobj.ToString()]);
                                                }
                                                else
                                                {
                                                    GetPriority(fieldsobj.ToString());
                                                    if (Priority.ContainsKey(fieldsobj?.ToString()))
                                                    {
                                                        AddProperty(index, fieldproperty.Name, Priority[fieldsobj.ToString()]);
                                                    }
                                                }
                                            }
                                        }
                                        else if (fieldproperty.Name == "description")
                                        {
                                            // The non-greedy <.*?> pattern removes every tag but
                                            // leaves entities such as &amp; as they are. For
                                            // example, "<p>a &amp; b</p>" becomes "a &amp; b".
                                            AddProperty(index, fieldproperty.Name, fieldsobj != null ? Regex.Replace(fieldsobj.ToString(), @"<.*?>", string.Empty) ?? "" : "");
                                        }
                                        else
                                        {
                                            AddProperty(index, fieldproperty.Name, fieldsobj == null ? "" : fieldsobj + "");
                                        }
                                    }
                                }
                                else if (property.Name.ToLower() == "location")
                                {
                                    int? projectiddata = data.location.parent.project;
                                    int? itemiddata = data.location.parent.item;
                                    string parentname = "";
                                    // A parent item is named only if it is in the current cache. A
                                    // parent project is named only if a level-1 menu call has
                                    // filled originaldata.
                                    if (itemiddata != null)
                                        parentname = Ioriginaldata.Where(d => d.id == itemiddata).Select(d => d.fields.name).FirstOrDefault();
                                    else if (projectiddata != null)
                                        parentname = originaldata.Where(d => d.id == projectiddata).Select(d => d.fields.name).FirstOrDefault();
                                    if (!string.IsNullOrEmpty(parentname))
                                    {
                                        AddProperty(index, "parent", parentname);
                                    }
                                }
                                else if (property.Name.ToLower() != "type")
                                {
                                    Data = property.Name;
                                }

                                if (Data != "")
                                {
                                    AddProperty(index, Data, obj.ToString());
                                }
                                Data = "";

                            }

                        }
                    }

                }

            }
            catch (Exception e)
            {
                SetError(e.Message);
                LogMessage((uint)LogLevel.LOG_WARNING, e.Message);
            }
        }

        /// <summary>
        /// This asks for one picklist option by id and stores its name, read from the "data" object
        /// of the JSON answer. A failed request only sets an error.
        /// </summary>
        private void GetPriority(string value)
        {
            try
            {
                // The option id from the priority field becomes the last path segment of the
                // request.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(url + "rest/v1/picklistoptions/" + value));
                request.Method = "GET";
                request.ContentType = "application/json";
                request.Headers.Add("Authorization", "Basic " + encoded);
                using (HttpWebResponse _response = (HttpWebResponse)request.GetResponse())
                {
                    using (Stream stream = _response.GetResponseStream())
                    {
                        string jsonResponse = (new StreamReader(stream)).ReadToEnd();
                        JToken name = JObject.Parse(jsonResponse)["data"]?["name"];
                        if (name != null)
                        {
                            // This check stops Add from throwing on a duplicate key if the same id
                            // is fetched twice.
                            if (!Priority.ContainsKey(value))
                            {
                                Priority.Add(value, name.ToString());
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                SetError(e.Message);
            }
        }

        /// <summary>
        /// Expects itemIDs as one comma-separated string. Distinct drops repeats, so "4,4,5" gives
        /// at most two rows.
        /// </summary>
        public void GetItems(String parameters)
        {
            try
            {
                LogMessage((uint)LogLevel.LOG_TRACE, MethodInfo.GetCurrentMethod().Name);
                JObject _jsonResult = JObject.Parse(parameters);
                _jsonResult.TryGetValue("itemIDs", out JToken itemIDs);
                int Folderindex = 0;
                // Convert.ToInt32 allows surrounding spaces, so "4, 5" works. A non-numeric id
                // throws into the catch, and rows written before it remain.
                foreach (var itemId in itemIDs.ToString().Split(',').Distinct().ToList())
                {
                    var data = Ioriginaldata.Where(Objrow => Objrow.id == Convert.ToInt32(itemId)).FirstOrDefault();
                    // Only ids found in the cache use a row index, so rows stay contiguous. For
                    // example, "4,9,5" with 9 not cached gives rows 0 and 1.
                    if (data != null)
                    {
                        GetPropertyforItem(data, Folderindex);
                        Folderindex++;
                    }

                }
            }
            catch (Exception e)
            {
                SetError(e.Message);
            }
        }

        /// <summary>
        /// Has no try block, so invalid JSON or an unusable itemID reaches the host as an
        /// exception. The description is written with its HTML still in it, unlike GetItem.
        /// </summary>
        public void GetItemNotes(String parameters)
        {
            LogMessage((uint)LogLevel.LOG_TRACE, MethodInfo.GetCurrentMethod().Name);
            JObject _jsonResult = JObject.Parse(parameters);
            _jsonResult.TryGetValue("itemID", out JToken itemID);
            int Folderindex = 0;
            var data = Ioriginaldata.Where(Objrow => Objrow.id == Convert.ToInt32(itemID)).FirstOrDefault();
            if (data != null)
            {

                AddProperty(Folderindex, "description", data.fields?.description);
            }
        }

        /// <summary>
        /// Builds a single discussion entry from the item's creator, its creation date and its
        /// description. authorName is a username only if UpdateData has rewritten createdBy.
        /// </summary>
        public void GetItemDiscussion(String parameters)
        {
            LogMessage((uint)LogLevel.LOG_TRACE, MethodInfo.GetCurrentMethod().Name);
            JObject _jsonResult = JObject.Parse(parameters);
            _jsonResult.TryGetValue("itemID", out JToken itemID);
            int Folderindex = 0;
            var data = Ioriginaldata.Where(Objrow => Objrow.id == Convert.ToInt32(itemID)).FirstOrDefault();
            if (data != null)
            {
                AddProperty(Folderindex, "authorName", data.createdBy?.ToString());
                AddProperty(Folderindex, "createdDate", data.createdDate.ToString());
                AddProperty(Folderindex, "comment", data.fields?.description);

            }

        }

        /// <summary>
        /// This creates an item of the fixed type 33 under currentID. When currentID equals
        /// level1ID the new item is placed at the project root; otherwise it goes under that item.
        /// The new id is the one that a listing of currentID shows after the create and not before.
        /// </summary>
        public void PostNewItem(String parameters)
        {
            try
            {
                LogMessage((uint)LogLevel.LOG_TRACE, MethodInfo.GetCurrentMethod().Name);
                JObject _jsonResult = JObject.Parse(parameters);
                string title = Convert.ToString(_jsonResult["title"]);
                // Every item created here uses the same itemType, whatever type the parameters
                // name.
                string type = "33";
                string stereotype = Convert.ToString(_jsonResult["stereotype"]);
                string description = Convert.ToString(_jsonResult["description"]);
                string projectID = Convert.ToString(_jsonResult["level1ID"]);
                string currentID = Convert.ToString(_jsonResult["currentID"]);

                // locationData is left without its closing brace, and strData closes it. For
                // example, project 5 and parent item 12 give {"project":
                // 5,"itemType":33,"location": {"parent": {"item": 12,"project": null} },"fields":
                // {...}}.
                string locationData = "{\"parent\": {\"item\": " + currentID + ",\"project\": null}";
                // Both list urls end in "?" or "&", as GetResponse requires, because it appends
                // its paging parameters directly.
                string listUrl = url + "rest/v1/items/" + currentID + "/children?";
                if (projectID == currentID)
                {
                    locationData = "{\"parent\": {\"item\": null,\"project\": " + projectID + "}";
                    listUrl = url + "rest/v1/items?project=" + currentID + "&rootOnly=true&";
                }
                // projectID and currentID are inserted as raw text, so they must be numeric.
                // JsonConvert.ToString quotes and escapes title and description, so a title such
                // as He said "hi" is sent as "He said \"hi\"".
                string strData = "{\"project\": " + projectID + ",\"itemType\":" + type +
                    ",\"location\": " + locationData + " },\"fields\": {\"name\": " + JsonConvert.ToString(title) + ",\"description\": " + JsonConvert.ToString(description) + "}}";
                // Create POST data and convert it to a byte array.  
                Byte[] byteArray = Encoding.UTF8.GetBytes(strData);

                int Folderindex = 0;
                List<int> TempIoriginalData = new List<int>();
                // These are the ids under this parent before the create. The first id in the new
                // listing that is not among them is taken as the new item. That is only right if
                // nothing else was added to the same parent in the meantime.
                TempIoriginalData.AddRange(GetResponse(listUrl).Select(x => x.id));
                // A refusal throws into the catch.
                SendBody(url + "rest/v1/items", byteArray, "POST");
                // This call also replaces Ioriginaldata with the parent's listing, so later
                // GetItem calls search only that listing.
                List<JamaIntegrationPlugin.CommonClasses.ItemsDatum> Iresponse = GetResponse(listUrl);

                // If no new id shows up, data is null and the next line throws into the catch, so
                // the host gets an error and no id row.
                var data = Iresponse.Where(x => !TempIoriginalData.Contains(x.id)).FirstOrDefault();
                AddProperty(Folderindex, "id", Convert.ToString(data.id));
            }
            catch (Exception e)
            {
                SetError(e.Message);
                LogMessage((uint)LogLevel.LOG_WARNING, e.Message);
            }
        }

        /// <summary>
        /// Serves both the folder menu and the item list for one container: level 2 reads the
        /// project's root items, any deeper level reads the children of CurrentProjectID. The fetch
        /// and the user and type rewriting run while isMenu and isItem are both false, or when the
        /// list was built for another container, so a second call for the same container reuses
        /// the list already built and only emits different rows.
        /// </summary>
        public void UpdateData(int CurrentProjectID, uint level, bool isMenuData)
        {
            // GetMenuList sets isMenu after calling this and GetItemList sets isItem after calling
            // it; once both are set both are cleared. So a menu call followed by an item call for
            // the same container fetches once, and the next pair fetches again. ItemLinked and
            // ItemUnlinked also clear both flags, and ItemUpdated clears isItem. dataContainer
            // names the container that data was built for.
            string container = level + "/" + CurrentProjectID;
            // The list is rebuilt when no call of the current pair has fetched yet, or when the
            // level/id key differs from the one that built it.
            if ((!isMenu && !isItem) || dataContainer != container)
            {
                dataContainer = container;
                List<string> userlist = new List<string>();
                // data is cleared before the fetch, so a failed fetch leaves an empty list rather
                // than the previous container's items.
                data = new List<JamaIntegrationPlugin.CommonClasses.ItemsDatum>();
                if (level == 2)
                {
                    Ioriginaldata = GetResponse(url + "rest/v1/items?project=" + CurrentProjectID + "&rootOnly=true&");
                    // The user list is collected only at level 2. At deeper levels userlist stays
                    // empty, and users are looked up only if the users list is still empty then.
                    foreach (var ioriginal in Ioriginaldata)
                    {
                        // Only items whose parent project is this project are kept for display.
                        // Ioriginaldata still holds the whole listing.
                        if (ioriginal.location.parent.project == CurrentProjectID)
                        {
                            data.Add(ioriginal);
                        }
                        // Each distinct creator and modifier id is collected once, so each user
                        // needs only one request.
                        if (!userlist.Contains(ioriginal.createdBy))
                        {
                            userlist.Add(ioriginal.createdBy);
                        }

                        if (!userlist.Contains(ioriginal.modifiedBy))
                        {
                            userlist.Add(ioriginal.modifiedBy);
                        }
                    }
                }
                else
                {
                    Ioriginaldata = GetResponse(url + "rest/v1/items/" + CurrentProjectID + "/children?");
                    // Keeps only the direct children of the container, compared by the parent item
                    // id.
                    data = Ioriginaldata.Where(Objrow => Objrow.location.parent.item == CurrentProjectID).ToList();
                }

                // Users are fetched once per plugin instance, from the first user list built.
                // GetUserResponse replaces the users list, so a creator who first appears in a
                // later project has no entry, and their id is left unmapped.
                if (!users.Any())
                {
                    users = GetUserResponse(url + "rest/v1/users", userlist);
                }
                // Rewrites ids to usernames by matching the id as text. For example, user id 17
                // with username "u1" turns createdBy "17" into "u1". The rewrite runs only when
                // the list is rebuilt, so a reused list keeps the names already set.
                foreach (var user in users)
                {
                    data.Where(c => c.createdBy == user.id + "").ToList().ForEach(cc =>
                    {
                        cc.createdBy = user.username;
                    });
                    data.Where(c => c.modifiedBy == user.id + "").ToList().ForEach(cc =>
                    {
                        cc.modifiedBy = user.username;
                    });
                }
                // Replaces each numeric itemType with its typeKey. The mapping lookup below then
                // matches on typeKey, so an item whose type is not in listItemTypes finds no
                // mapping.
                foreach (var type in listItemTypes)
                {
                    data.Where(c => c.itemType == type.Id + "").ToList().ForEach(cc =>
                    {
                        cc.itemType = type.typeKey;
                    });
                }
            }
            // Rows are numbered from 0 in list order, counting only the rows that are written.
            var Folderindex = 0;
            for (int index = 0; index < data.Count; index++)
            {
                JamaIntegrationPlugin.CommonClasses.ItemsDatum d = data.ElementAt(index);
                var item = ItemObjectMapping.Where(Objrow => Objrow.typeKey == (d.itemType)).FirstOrDefault();
                // An item whose type has no mapping appears in neither the menu nor the item list.
                if (item != null)
                {
                    // A menu call writes only the id and name of a Package item. An item call
                    // writes the full row for every other mapped type through GetProperties.
                    if (isMenuData == true && item.EAType == "Package")
                    {
                        AddProperty(Folderindex, "id", d.id.ToString());
                        AddProperty(Folderindex, "name", d.fields.name);
                        if (index != data.Count - 1)
                        {
                            Folderindex++;
                        }
                    }
                    else if (isMenuData == false && item.EAType != "Package")
                    {
                        GetProperties(d, Folderindex);
                        Folderindex++;
                    }

                }
            }

        }

        /// <summary>
        /// Sends a PUT with the new name and description. The parent rule is the same as in
        /// PostNewItem, and no itemType is sent.
        /// </summary>
        public void PostUpdateItem(String parameters)
        {
            try
            {
                LogMessage((uint)LogLevel.LOG_TRACE, MethodInfo.GetCurrentMethod().Name);
                JObject _jsonResult = JObject.Parse(parameters);
                string itemID = Convert.ToString(_jsonResult["itemID"]);
                string currentID = Convert.ToString(_jsonResult["currentID"]);

                string title = Convert.ToString(_jsonResult["title"]);
                string type = Convert.ToString(_jsonResult["type"]);
                string stereotype = Convert.ToString(_jsonResult["stereotype"]);
                string description = Convert.ToString(_jsonResult["description"]);
                string projectID = Convert.ToString(_jsonResult["level1ID"]);



                string locationData = "{\"parent\": {\"item\": " + currentID + ",\"project\": null}";
                if (projectID == currentID)
                {
                    locationData = "{\"parent\": {\"item\": null,\"project\": " + projectID + "}";
                }
                // A missing description is read as an empty string. HTML tags are stripped from
                // the copy that is sent, and the title and description are escaped by
                // JsonConvert.ToString.
                string strData = "{\"project\": " + projectID + ",\"location\": " + locationData +
                    "},\"fields\": {\"name\": " + JsonConvert.ToString(title) + ",\"description\": " + JsonConvert.ToString(Regex.Replace(description, @"<.*?>", string.Empty)) + "}}";
                // Create PUT data and convert it to a byte array.
                Byte[] byteArray = Encoding.UTF8.GetBytes(strData);

                // As with the create, a refusal throws into the catch. The cache is updated once
                // the PUT succeeded, and an item missing from the cache throws on localobj.
                SendBody(url + "rest/v1/items/" + itemID, byteArray, "PUT");
                // The cache is updated so that GetItem shows the new name and description without
                // a refetch. The cached description keeps its tags as given.
                var localobj = Ioriginaldata.Where(data => data.id.ToString() == itemID).FirstOrDefault();
                if (localobj.fields.name != title)
                {
                    localobj.fields.name = title;
                }
                if (localobj.fields.description != description)
                {
                    localobj.fields.description = description;
                }
            }
            catch (Exception e)
            {
                SetError(e.Message);
                LogMessage((uint)LogLevel.LOG_WARNING, e.Message);
            }
        }

        /// <summary>
        /// This builds a request carrying the Basic credentials from SetConfiguration and sets
        /// ContentLength when there is a body. The caller must write exactly that many bytes to the
        /// request stream. A failure is thrown on to the caller.
        /// </summary>
        public static HttpWebRequest AddUpdateMethodAPI(string Url, byte[] body, string Method)
        {
            try
            {
                // These settings are applied again because this static method can run before any
                // instance has set them.
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                ServicePointManager.UseNagleAlgorithm = false;
                HttpWebRequest _request = (HttpWebRequest)WebRequest.Create(new Uri(Url));
                // The Authorization header is set explicitly below, so the first request already
                // carries the credentials.
                _request.PreAuthenticate = true;
                _request.ContentType = "application/json;";
                _request.Accept = "application/json;";
                _request.Headers.Add("Authorization", "Basic " + encoded);
                _request.Method = Method;
                _request.Referer = Url;
                // An empty body leaves ContentLength unset.
                if (body.Length != 0) { _request.ContentLength = body.Length; }
                _request.UserAgent = "Jama";
                return _request;
            }
            catch (Exception)
            {
                // The exception is rethrown with its original stack trace, so the caller gets the
                // actual failure.
                throw;
            }
        }

        /// <summary>
        /// This writes the body through a request from AddUpdateMethodAPI, then reads the response
        /// to its end and closes it, so the write is done and its connection is given back (Mono
        /// keeps it busy until the body is read). A refusal throws a WebException.
        /// </summary>
        private static void SendBody(string Url, byte[] body, string Method)
        {
            // The same byte array is used to set ContentLength and to write the body, so the two
            // always agree.
            HttpWebRequest request = AddUpdateMethodAPI(Url, body, Method);
            using (Stream reqstream = request.GetRequestStream())
            {
                reqstream.Write(body, 0, body.Length);
            }
            using (WebResponse response = request.GetResponse())
            {
                new StreamReader(response.GetResponseStream()).ReadToEnd();
            }
        }

        /// <summary>
        /// Only parses its parameters and reports an error that names the method. Nothing is sent
        /// to the server.
        /// </summary>
        public void PostUpdateItemNotes(String parameters)
        {
            LogMessage((uint)LogLevel.LOG_TRACE, MethodInfo.GetCurrentMethod().Name);
            JObject _jsonResult = JObject.Parse(parameters);
            string itemID = Convert.ToString(_jsonResult["itemID"]);
            string notes = Convert.ToString(_jsonResult["notes"]);

            SetError("Not Implemented - " + MethodInfo.GetCurrentMethod().Name);
        }

        /// <summary>
        /// Behaves like PostUpdateItemNotes: it parses the parameters, reports an error naming the
        /// method and sends nothing.
        /// </summary>
        public void PostNewDiscussion(String parameters)
        {

            LogMessage((uint)LogLevel.LOG_TRACE, MethodInfo.GetCurrentMethod().Name);
            JObject _jsonResult = JObject.Parse(parameters);
            string itemID = Convert.ToString(_jsonResult["itemID"]);
            string author = Convert.ToString(_jsonResult["author"]);
            string comment = Convert.ToString(_jsonResult["comment"]);

            SetError("Not Implemented - " + MethodInfo.GetCurrentMethod().Name);
        }

        /// <summary>
        /// Behaves the same way: it reports an error naming the method and sends nothing.
        /// </summary>
        public void CreateWebEAHyperlink(String parameters)
        {
            LogMessage((uint)LogLevel.LOG_TRACE, MethodInfo.GetCurrentMethod().Name);
            JObject _jsonResult = JObject.Parse(parameters);
            string itemID = Convert.ToString(_jsonResult["itemID"]);
            string webEALink = Convert.ToString(_jsonResult["webEALink"]);

            SetError("Not Implemented - " + MethodInfo.GetCurrentMethod().Name);
        }

        /// <summary>
        /// Row 0 always maps "Default" to UseCase with toolbox UML::UseCase. It is followed by one
        /// row for each server type that has an entry in ItemObjectMapping. Types with no entry are
        /// skipped without taking a row index.
        /// </summary>
        public void GetDefaultTypeMapping(String parameters)
        {
            try
            {
                LogMessage((uint)LogLevel.LOG_TRACE, MethodInfo.GetCurrentMethod().Name);
                int Folderindex = 0;
                AddProperty(Folderindex, "externalType", "Default");
                AddProperty(Folderindex, "internalType", "UseCase");
                AddProperty(Folderindex, "toolbox", "UML::UseCase");
                Folderindex++;
                for (int i = 0; i < listItemTypes.Count; i++)
                {
                    var itemType = listItemTypes.ElementAt(i);
                    // Looks up the first type that has this Id and uses it in place of the current
                    // element.
                    var item = listItemTypes.Where(Objrow => Objrow.Id == itemType.Id).FirstOrDefault();
                    if (item != null)
                    {
                        var mapping = ItemObjectMapping.Where(Objrow => Objrow.typeKey == (item.typeKey)).FirstOrDefault();
                        if (mapping != null)
                        {
                            AddProperty(Folderindex, "externalType", item.typeKey);
                            AddProperty(Folderindex, "internalType", mapping.EAType);
                            AddProperty(Folderindex, "toolbox", mapping.EATechnology);
                            Folderindex++;
                        }
                    }

                }
            }
            catch (Exception e)
            {
                SetError(e.Message);
                LogMessage((uint)LogLevel.LOG_WARNING, e.Message);
            }
        }

        /// <summary>
        /// Rows 0 and 1 map name to Name and description to Notes. mapData keeps the lower-cased
        /// names already written, so the ItemFields name and description are not listed again.
        /// Every other field becomes a tagged value under its own name.
        /// </summary>
        public void GetDefaultFieldMapping(String parameters)
        {
            try
            {
                LogMessage((uint)LogLevel.LOG_TRACE, MethodInfo.GetCurrentMethod().Name);
                List<string> mapData = new List<string>();
                int Folderindex = 0;
                AddProperty(Folderindex, "externalField", "name");
                AddProperty(Folderindex, "internalField", "Name");
                mapData.Add("name");

                Folderindex++;
                AddProperty(Folderindex, "externalField", "description");
                AddProperty(Folderindex, "internalField", "Notes");
                mapData.Add("description");
                PropertyInfo[] properties = typeof(JamaIntegrationPlugin.CommonClasses.ItemsDatum).GetProperties();
                // Each property is checked in this order: project is skipped, fields are expanded,
                // location becomes a single "parent" row, and anything else gets its own row.
                foreach (var property in properties)
                {
                    if (new List<string>(new string[] { "project" }).Contains(property.Name.ToLower()) == false)
                    {
                        if (property.Name.ToLower() == "fields")
                        {
                            foreach (PropertyInfo fieldproperty in typeof(JamaIntegrationPlugin.CommonClasses.ItemFields).GetProperties())
                            {
                                if (!mapData.Contains(fieldproperty.Name.ToLower()))
                                {
                                    mapData.Add(fieldproperty.Name.ToLower());
                                    // The index is incremented before each row is written, so
                                    // these rows follow on directly from row 1.
                                    Folderindex++;
                                    AddProperty(Folderindex, "externalField", fieldproperty.Name);
                                    AddProperty(Folderindex, "internalField", "Tagged Value");
                                    AddProperty(Folderindex, "taggedValue", fieldproperty.Name);
                                }
                            }
                        }
                        else if (property.Name.ToLower() == "location")
                        {
                            Folderindex++;
                            AddProperty(Folderindex, "externalField", "parent");
                            AddProperty(Folderindex, "internalField", "Tagged Value");
                            AddProperty(Folderindex, "taggedValue", "parent");
                        }
                        else if (!mapData.Contains(property.Name.ToLower()))
                        {
                            mapData.Add(property.Name.ToLower());
                            Folderindex++;
                            AddProperty(Folderindex, "externalField", property.Name);
                            AddProperty(Folderindex, "internalField", "Tagged Value");
                            AddProperty(Folderindex, "taggedValue", property.Name);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A failure here is only logged and SetError is never called, so the host keeps
                // any rows written so far.
                LogMessage((uint)LogLevel.LOG_FATAL, e.Message);
            }
        }



        /// <summary>
        /// If SetConfiguration never loaded the types but url is set, they are loaded here. Each
        /// mapped type is written with its typeKey as the id and its EAType as the name.
        /// </summary>
        public void GetTypes(String parameters)
        {
            try
            {
                LogMessage((uint)LogLevel.LOG_TRACE, MethodInfo.GetCurrentMethod().Name);
                if (listItemTypes.Count == 0 && url != "")
                {
                    listItemTypes = getItemTypes(url, encoded);
                    ItemObjectMapping = JamaIntegrationPlugin.CommonClasses.EAItemType();
                }
                int Folderindex = 0;
                for (int i = 0; i < listItemTypes.Count; i++)
                {
                    var itemType = listItemTypes.ElementAt(i);
                    var item = listItemTypes.Where(Objrow => Objrow.Id == itemType.Id).FirstOrDefault();
                    if (item != null)
                    {
                        var mapping = ItemObjectMapping.Where(Objrow => Objrow.typeKey == (item.typeKey)).FirstOrDefault();
                        if (mapping != null)
                        {
                            AddProperty(Folderindex, "id", item.typeKey);
                            AddProperty(Folderindex, "name", mapping.EAType);
                            Folderindex++;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogMessage((uint)LogLevel.LOG_FATAL, e.Message);
            }
        }

        /// <summary>
        /// Rows 0 to 2 are fixed as id, name and description. GetPropertiesProperty continues from
        /// row 3.
        /// </summary>
        public void GetFields(String parameters)
        {
            try
            {
                LogMessage((uint)LogLevel.LOG_TRACE, MethodInfo.GetCurrentMethod().Name);
                int Folderindex = 0;
                AddProperty(Folderindex, "id", "id");
                AddProperty(Folderindex, "name", "ID");
                Folderindex++;
                AddProperty(Folderindex, "id", "name");
                AddProperty(Folderindex, "name", "Name");
                Folderindex++;
                AddProperty(Folderindex, "id", "description");
                AddProperty(Folderindex, "name", "Notes");
                Folderindex++;
                GetPropertiesProperty(Folderindex);
            }
            catch (Exception e)
            {
                LogMessage((uint)LogLevel.LOG_FATAL, e.Message);
            }
        }

        /// <summary>
        /// index is a local copy that moves forward with each row written. The caller's counter
        /// does not change.
        /// </summary>
        private void GetPropertiesProperty(int index)
        {
            try
            {
                PropertyInfo[] properties = typeof(JamaIntegrationPlugin.CommonClasses.ItemsDatum).GetProperties();
                if (properties.Count() > 0)
                {
                    string Data = "";
                    foreach (var property in properties)
                    {
                        // project, itemType and type are never listed. fields gives one row per
                        // ItemFields property, and location gives a single "parent" row.
                        if (new List<string>(new string[] { "project" }).Contains(property.Name.ToLower()) == false)
                        {
                            if (property.Name.ToLower() == "fields")
                            {
                                PropertyInfo[] fieldsproperty = typeof(JamaIntegrationPlugin.CommonClasses.ItemFields).GetProperties();
                                foreach (PropertyInfo fieldproperty in fieldsproperty)
                                {
                                    AddProperty(index, "id", fieldproperty.Name);
                                    AddProperty(index, "name", fieldproperty.Name);
                                    index++;
                                }
                            }
                            else if (property.Name.ToLower() == "location")
                            {
                                AddProperty(index, "id", "parent");
                                AddProperty(index, "name", "parent");
                                index++;
                            }
                            else if (property.Name.ToLower() != "type" && property.Name.ToLower() != "itemtype")
                            {
                                Data = property.Name;
                            }

                            if (Data != "")
                            {
                                AddProperty(index, "id", Data);
                                AddProperty(index, "name", Data);
                                index++;
                            }
                            // Data is reset on each pass so that the fields and location branches
                            // do not write the previous property again.
                            Data = "";
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogMessage((uint)LogLevel.LOG_FATAL, e.Message);
            }
        }

        /// <summary>
        /// The embedded bitmap is expected to be 20 by 16 pixels. A size mismatch is reported, but
        /// the image is still sent as PNG bytes in row 0.
        /// </summary>
        public void GetIcon(String parameters)
        {
            LogMessage((uint)LogLevel.LOG_TRACE, MethodInfo.GetCurrentMethod().Name);
            Bitmap icon = JamaIntegrationPlugin.Properties.Resources.jama;
            if (icon.Width != 20)
            {
                SetError("Icon is incorrect size. Width should be 20, but is " + icon.Width);
            }

            if (icon.Height != 16)
            {
                SetError("Icon is incorrect size. Width should be 16, but is " + icon.Height);
            }

            MemoryStream ms = new MemoryStream();
            icon.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            int Folderindex = 0;
            AddBinaryProperty(Folderindex, ms.ToArray(), (uint)ms.Length);
        }

        /// <summary>
        /// Only logs the call. No request is sent and no row is written.
        /// </summary>
        public void GenericRequest(String parameters)
        {
            LogMessage((uint)LogLevel.LOG_TRACE, MethodInfo.GetCurrentMethod().Name);
        }

        /// <summary>
        /// This pages through results 50 at a time until the server returns an empty page. The url
        /// must end in "?" or "&amp;" because the paging parameters are appended directly. The
        /// results are stored in Ioriginaldata as well as returned. A failure ends the loop, sets an
        /// error and keeps the pages read so far.
        /// </summary>
        public List<JamaIntegrationPlugin.CommonClasses.ItemsDatum> GetResponse(string url)
        {
            try
            {
                // Cleared first so that pages from an earlier listing never mix with this one.
                Ioriginaldata = new List<JamaIntegrationPlugin.CommonClasses.ItemsDatum>();
                // Response returns a limited number of responses, so we may have to page through results.
                int startcount = 0;
                do
                {
                    // For example, a listing of 120 items is read with startAt values 0, 50, 100
                    // and 150. The fourth page is empty and ends the loop.
                    using (var sr = GetStreamReader(url + "startAt=" + startcount + "&maxResults=50"))
                    {

                        string responseBody = sr.ReadToEnd();
                        itemsPage = JsonConvert.DeserializeObject<JamaIntegrationPlugin.JamaVm.ItemsVm>(responseBody);
                    }
                    // If GetStreamReader returned null, ReadToEnd above has already thrown into
                    // the catch, so the error is reported twice.
                    Ioriginaldata.AddRange(itemsPage.data);
                    startcount += 50;
                } while (itemsPage.data.Count > 0);

            }

            catch (Exception e)
            {
                SetError(e.Message);
                LogMessage((uint)LogLevel.LOG_WARNING, e.Message);
            }
            return Ioriginaldata;
        }
        /// <summary>
        /// Creates a new HttpClient for each request, with a two-minute timeout, and blocks on
        /// Result. The status code is not examined, so whatever body comes back is handed to the
        /// caller to deserialize.
        /// </summary>
        private StreamReader GetStreamReader(string url)
        {
            try
            {
                HttpClient _httpClient = new HttpClient
                {
                    BaseAddress = new Uri(url),
                    Timeout = new TimeSpan(0, 2, 0),
                    DefaultRequestHeaders =
        { { "ContentType", "application/json" }, { "Authorization", "Basic " + encoded } }
                };

                return new StreamReader(_httpClient.GetAsync(url).Result.Content.ReadAsStreamAsync().Result);
            }
            catch (Exception e)
            {
                SetError(e.Message);
                LogMessage((uint)LogLevel.LOG_WARNING, e.Message);
                // On failure the caller gets null, after the error has been reported.
                return null;
            }
        }

        /// <summary>
        /// Sends one request per user id to url/id. This method also replaces the users field
        /// itself. A failure part-way through keeps the users read so far.
        /// </summary>
        public List<JamaIntegrationPlugin.CommonClasses.UserField> GetUserResponse(string url, List<string> userlist)
        {
            try
            {
                users = new List<JamaIntegrationPlugin.CommonClasses.UserField>();
                foreach (var user in userlist)
                {
                    using (var sr = GetStreamReader(url + "/" + user))
                    {

                        userResponse = JsonConvert.DeserializeObject<JamaIntegrationPlugin.JamaVm.UserResponse>(sr.ReadToEnd());
                    }
                    users.Add(userResponse.data);
                }
            }
            catch (Exception e)
            {
                SetError(e.Message);
                LogMessage((uint)LogLevel.LOG_WARNING, e.Message);
            }
            return users;
        }

        /// <summary>
        /// Pages through item types 50 at a time until an empty page arrives, like GetResponse but
        /// with HttpWebRequest. The url and encoded parameters are used in place of the fields with
        /// the same names.
        /// </summary>
        public List<JamaIntegrationPlugin.CommonClasses.ItemTypesDatum> getItemTypes(string url, string encoded)
        {
            List<JamaIntegrationPlugin.CommonClasses.ItemTypesDatum> data = new List<JamaIntegrationPlugin.CommonClasses.ItemTypesDatum>();
            int startcount = 0;
            JamaIntegrationPlugin.JamaVm.ItemTypesVm it = null;
            do
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(url + "rest/v1/itemtypes?startAt=" + startcount + "&maxResults=50"));
                request.Method = "GET";
                request.ContentType = "application/json";
                request.Headers.Add("Authorization", "Basic " + encoded);
                try
                {
                    using (HttpWebResponse _response = (HttpWebResponse)request.GetResponse())
                    {
                        using (Stream stream = _response.GetResponseStream())
                        {
                            it = JsonConvert.DeserializeObject<JamaIntegrationPlugin.JamaVm.ItemTypesVm>(new StreamReader(stream, Encoding.UTF8).ReadToEnd());
                        }
                    }
                }
                catch (Exception e)
                {
                    SetError(e.Message);
                    LogMessage((uint)LogLevel.LOG_WARNING, e.Message);
                    // When a later page fails, the last page object is emptied. That ends the loop
                    // and keeps the types already added.
                    it.data = new List<JamaIntegrationPlugin.CommonClasses.ItemTypesDatum>();
                }
                data.AddRange(it.data);
                startcount += 50;
            } while (it.data.Count > 0);
            return data;
        }
        /// <summary>
        /// Sends the method name to the host at SEND_TO_EA level and clears both flags, so the next
        /// menu or item call fetches again.
        /// </summary>
        public void ItemLinked(String parameters)
        {
            LogMessage((uint)LogLevel.LOG_TRACE, MethodInfo.GetCurrentMethod().Name);
            LogMessage((uint)LogLevel.SEND_TO_EA, MethodInfo.GetCurrentMethod().Name);
            isItem = false;
            isMenu = false;
        }
        /// <summary>
        /// Does the same as ItemLinked: it notifies the host and forces the next listing to fetch
        /// again.
        /// </summary>
        public void ItemUnlinked(String parameters)
        {
            LogMessage((uint)LogLevel.LOG_TRACE, MethodInfo.GetCurrentMethod().Name);
            LogMessage((uint)LogLevel.SEND_TO_EA, MethodInfo.GetCurrentMethod().Name);
            isItem = false;
            isMenu = false;
        }
        /// <summary>
        /// Clears only isItem. The next call for the same container fetches again only if isMenu is
        /// also false at that point.
        /// </summary>
        public void ItemUpdated(String parameters)
        {
            LogMessage((uint)LogLevel.LOG_TRACE, MethodInfo.GetCurrentMethod().Name);
            LogMessage((uint)LogLevel.SEND_TO_EA, MethodInfo.GetCurrentMethod().Name);
            isItem = false;
        }
    }
}

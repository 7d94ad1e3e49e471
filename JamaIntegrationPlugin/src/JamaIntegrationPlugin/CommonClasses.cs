/*
 * Holds the data shapes used to read JSON responses with Newtonsoft.Json, plus a fixed table that
 * ties short type keys to an EA element type and technology. The nested classes mirror JSON
 * objects property for property, so a payload deserializes by name. The link classes use
 * JsonProperty to bind keys that contain dots. EAItemType builds the table afresh on each call,
 * and the response wrappers in JamaVm combine Meta, the link classes and lists of the datum
 * classes.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;

namespace JamaIntegrationPlugin
{
    public class CommonClasses
    {
        // This create a list with all the type data we have been using.
        public static List<EAItemTypeWithTechnology> EAItemType()
        {
            // Twenty entries, each with a distinct typeKey; Id is never set, so every entry keeps
            // 0. Several keys share one EAType (for example CMP, SET and FLD all give Package), so
            // the mapping runs one way only, from key to type, not back.
            List<EAItemTypeWithTechnology> itemTypeData = new List<EAItemTypeWithTechnology>() {
                new EAItemTypeWithTechnology() { 
                // ATT is the only entry whose EATechnology is empty; every other entry holds two
                // names joined by "::".
                typeKey = "ATT", EAType = "Artifact", EATechnology = "" },
                new EAItemTypeWithTechnology() {
                typeKey = "BUG", EAType = "Defect", EATechnology = "Extended::Maintenance" },
                    new EAItemTypeWithTechnology() {
                typeKey = "CR", EAType = "Change", EATechnology = "Extended::Maintenance" },
                    new EAItemTypeWithTechnology() {
                typeKey = "CMP", EAType = "Package", EATechnology = "UML::Component" },
                    new EAItemTypeWithTechnology() {
                typeKey = "SET", EAType = "Package", EATechnology = "Extended::Maintenance" },
                    new EAItemTypeWithTechnology() {
                typeKey = "FLD", EAType = "Package", EATechnology = "Extended::Maintenance" },
                    new EAItemTypeWithTechnology() {
                typeKey = "TXT", EAType = "Requirement", EATechnology = "Extended::Maintenance" },
                    new EAItemTypeWithTechnology() {
                typeKey = "CORE", EAType = "Component", EATechnology = "UML::Component" },
                    new EAItemTypeWithTechnology() {
                typeKey = "TSTPL", EAType = "Test Case", EATechnology = "Extended::Maintenance" },
                    new EAItemTypeWithTechnology() {
                typeKey = "TSTCY", EAType = "Test Case", EATechnology = "Extended::Maintenance" },
                    new EAItemTypeWithTechnology() {
                typeKey = "TSTRN", EAType = "Test Case", EATechnology = "Extended::Maintenance" },
                    new EAItemTypeWithTechnology() {
                typeKey = "BEH", EAType = "Component", EATechnology = "UML::Component" },
                    new EAItemTypeWithTechnology() {
                typeKey = "NED", EAType ="Component", EATechnology = "UML::Component" },
                    new EAItemTypeWithTechnology() {
                typeKey = "SYS", EAType = "Component", EATechnology = "UML::Component" },
                    new EAItemTypeWithTechnology() {
                typeKey = "PRT", EAType = "Requirement", EATechnology = "Extended::Requirements" },
                    new EAItemTypeWithTechnology() {
                typeKey = "INT", EAType = "Requirement", EATechnology = "Extended::Requirements" },
                    new EAItemTypeWithTechnology() {
                typeKey = "SUBR", EAType = "Requirement", EATechnology = "Extended::Requirements" },
                    new EAItemTypeWithTechnology() {
                typeKey = "VER", EAType = "Requirement", EATechnology = "Extended::Requirements" },
                    new EAItemTypeWithTechnology() {
                typeKey = "VAL", EAType = "Requirement", EATechnology = "Extended::Requirements" },
                    new EAItemTypeWithTechnology() {
                typeKey = "UC", EAType = "Use Case", EATechnology = "UML::UseCase" }
            };
        
            // A new list is built on every call, so a caller may change the returned list without
            // affecting later calls.
            return itemTypeData;
        }

        /// <summary>
        /// Three paging counters read from the response meta; a key absent from the JSON leaves its
        /// counter at 0.
        /// </summary>
        public class PageInfo
        {
            public int startIndex { get; set; }
            public int resultCount { get; set; }
            public int totalResults { get; set; }
        }
         
        public class Meta
        {
            /// <summary>
            /// Newtonsoft parses a date string into DateTime by default, so timestamp arrives
            /// already converted rather than as text.
            /// </summary>
            public DateTime timestamp { get; set; }
            public PageInfo pageInfo { get; set; }
        }

        /// <summary>
        /// DataCreatedBy, DataModifiedBy and the other type/href pairs below share one shape, but
        /// each is kept as its own class, one per link key.
        /// </summary>
        public class DataCreatedBy
        {
            public string type { get; set; }
            public string href { get; set; }
        }

        public class DataModifiedBy
        {
            public string type { get; set; }
            public string href { get; set; }
        }

        public class DataFieldsProjectGroup
        {
            public string type { get; set; }
            public string href { get; set; }
        }

        public class DataParent
        {
            public string type { get; set; }
            public string href { get; set; }
        }

        public class DataFieldsStatusId
        {
            public string type { get; set; }
            public string href { get; set; }
        }

        /// <summary>
        /// Link set used by the project response in JamaVm; ItemLinks below is the set for item and
        /// item type responses and reuses DataCreatedBy and DataModifiedBy.
        /// </summary>
        public class Links
        {
            /// <summary>
            /// The attribute binds the literal JSON key "data.createdBy", dot included, as one
            /// property name; it is not read as a path into nested objects.
            /// </summary>
            [JsonProperty("data.createdBy")]
            public DataCreatedBy DataCreatedBy { get; set; }

            [JsonProperty("data.modifiedBy")]
            public DataModifiedBy DataModifiedBy { get; set; }

            [JsonProperty("data.fields.projectGroup")]
            public DataFieldsProjectGroup DataFieldsProjectGroup { get; set; }

            [JsonProperty("data.parent")]
            public DataParent DataParent { get; set; }

            [JsonProperty("data.fields.statusId")]
            public DataFieldsStatusId DataFieldsStatusId { get; set; }
        }

        public class Fields
        {
            public string projectKey { get; set; }
            /// <summary>
            /// statusId and projectGroup are plain int, so a JSON null in either makes Newtonsoft
            /// throw, while an absent key just leaves 0.
            /// </summary>
            public int statusId { get; set; }
            public string text1 { get; set; }
            public string name { get; set; }
            public string description { get; set; }
            public int projectGroup { get; set; }
            /// <summary>
            /// date1 and date2 stay strings, so unlike createdDate in ProjectDatum they are not
            /// parsed and any format passes through as sent.
            /// </summary>
            public string date2 { get; set; }
            public string date1 { get; set; }
        }

        public class ProjectDatum
        {
            public int id { get; set; }
            public string projectKey { get; set; }
            /// <summary>
            /// parent is a single int here, whereas in the item shape Location.parent is an object
            /// holding project and item.
            /// </summary>
            public int parent { get; set; }
            public bool isFolder { get; set; }
            public DateTime createdDate { get; set; }
            public DateTime modifiedDate { get; set; }
            /// <summary>
            /// createdBy and modifiedBy are ints here but strings in ItemsDatum, so the same key is
            /// read with different types in the two shapes.
            /// </summary>
            public int createdBy { get; set; }
            public int modifiedBy { get; set; }
            public Fields fields { get; set; }
            public string type { get; set; }
        }

        public class DataChildItemType
        {
            public string type { get; set; }
            public string href { get; set; }
        }

        public class DataFieldsStatus
        {
            public string type { get; set; }
            public string href { get; set; }
        }

        public class DataLocationParentItem
        {
            public string type { get; set; }
            public string href { get; set; }
        }

        public class DataProject
        {
            public string type { get; set; }
            public string href { get; set; }
        }

        public class DataItemType
        {
            public string type { get; set; }
            public string href { get; set; }
        }

        public class DataLocationParentProject
        {
            public string type { get; set; }
            public string href { get; set; }
        }

        /// <summary>
        /// ItemLinks declares eight dotted keys against five in Links; keys in a payload with no
        /// matching property are ignored under Newtonsoft's default settings.
        /// </summary>
        public class ItemLinks
        {
            [JsonProperty("data.createdBy")]
            public DataCreatedBy DataCreatedBy { get; set; }

            [JsonProperty("data.childItemType")]
            public DataChildItemType DataChildItemType { get; set; }

            [JsonProperty("data.modifiedBy")]
            public DataModifiedBy DataModifiedBy { get; set; }

            [JsonProperty("data.fields.status")]
            public DataFieldsStatus DataFieldsStatus { get; set; }

            [JsonProperty("data.location.parent.item")]
            public DataLocationParentItem DataLocationParentItem { get; set; }

            [JsonProperty("data.project")]
            public DataProject DataProject { get; set; }

            [JsonProperty("data.itemType")]
            public DataItemType DataItemType { get; set; }

            [JsonProperty("data.location.parent.project")]
            public DataLocationParentProject DataLocationParentProject { get; set; }
        }

        /// <summary>
        /// numTotalRuns is read as sent; nothing here computes it from the other five counts.
        /// </summary>
        public class TestRunResults
        {
            public int id { get; set; }
            public int numPassed { get; set; }
            public int numNotRun { get; set; }
            public int numInProgress { get; set; }
            public int numFailed { get; set; }
            public int numBlocked { get; set; }
            public int numTotalRuns { get; set; }
        }

        public class ItemFields
        {
            public string name { get; set; }
            public string description { get; set; }
            public string priority { get; set; }
        }

        public class Parent
        {
            public int project { get; set; }
            /// <summary>
            /// item is nullable so that a JSON null item deserializes without error; project stays
            /// a plain int.
            /// </summary>
            public int? item { get; set; }
        }

        public class Location
        {
            public Parent parent { get; set; }
        }

        public class ItemsDatum
        {
            public int id { get; set; }
            public string documentKey { get; set; }
            public string globalId { get; set; }
            public string itemType { get; set; }
            public string project { get; set; }
            public DateTime createdDate { get; set; }
            public DateTime modifiedDate { get; set; }
            public string createdBy { get; set; }
            public string modifiedBy { get; set; }
            /// <summary>
            /// fields here is ItemFields, a smaller set (name, description, priority) than the
            /// Fields class used by ProjectDatum.
            /// </summary>
            public ItemFields fields { get; set; }
            public Location location { get; set; }
            public string type { get; set; }
        }

        public class UserField
        {
            public int id { get; set; }
            public string username { get; set; }
            public string firstName { get; set; }
            public string lastName { get; set; }
            public string email { get; set; }
            public string active { get; set; }

        }

        /// <summary>
        /// ItemTypesDatum has the same four properties as EAItemTypeWithTechnology, but the two are
        /// distinct types, so one cannot be assigned to the other without copying the fields
        /// across.
        /// </summary>
        public class ItemTypesDatum
        {
            public int Id { get; set; }
            public string typeKey { get; set; }
            public string EAType { get; set; }
            public string EATechnology { get; set; }
        }

        public class EAItemTypeWithTechnology
        {
            public int Id { get; set; }
            public string typeKey { get; set; }
            public string EAType { get; set; }
            public string EATechnology { get; set; }
        }
    }
}

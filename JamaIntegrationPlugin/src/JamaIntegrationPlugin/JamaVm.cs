/*
 * Wraps the CommonClasses shapes into top-level response objects: three of them pair meta and
 * links with a list of data entries, and UserResponse holds a single user under data.
 */
using System.Collections.Generic;

namespace JamaIntegrationPlugin
{
    public class JamaVm
    {
        public class ProjectVm
        {
            public CommonClasses.Meta meta { get; set; }
            public CommonClasses.Links links { get; set; }
            public List<CommonClasses.ProjectDatum> data { get; set; }
        }

        public class ItemsVm
        {
            public CommonClasses.Meta meta { get; set; }
            public CommonClasses.ItemLinks links { get; set; }
            public List<CommonClasses.ItemsDatum> data { get; set; }
        }

        public class UserResponse
        {
            public CommonClasses.UserField data { get; set; }
        }

        public class ItemTypesVm
        {
            public CommonClasses.Meta meta { get; set; }
            /// <summary>
            /// Item type responses reuse ItemLinks rather than having a link class of their own.
            /// </summary>
            public CommonClasses.ItemLinks links { get; set; }
            public List<CommonClasses.ItemTypesDatum> data { get; set; }

        }
    }


}

/*
 * Adds a path-based folder lookup to OlmStorage. The path is split on backslashes and walked one
 * level at a time, and null is returned as soon as a level cannot be found.
 */
using System;
using Aspose.Email.Storage.Pst;
using Aspose.Email.Storage.Olm;
using System.ComponentModel.Design;
using System.Linq;
using Aspose.Email.Mapi;
using RalmeRex.Helpers;


namespace RalmeRex.Helpers
{
    public static class OlmStorageExtension
    {
        public static OlmFolder GetFolder(this OlmStorage olm, string folderPath)
        {
            // Empty segments are dropped, so "\Inbox\\Projects\" and "Inbox\Projects" both give
            // ["Inbox", "Projects"]. An empty or all-backslash path gives no parts and returns
            // null.
            var pathParts = folderPath.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            if (pathParts.Length == 0)
                return null;

            // Two arguments bind to OlmStorage's own GetFolder overload, not to this extension, so
            // this line does not recurse.
            OlmFolder? currentFolder = olm.GetFolder(pathParts[0], true)!;
            for (int level = 1; level < pathParts.Length && currentFolder != null; level++)
            {
                // Subfolder names match without regard to case. FirstOrDefault yields null for a
                // missing segment, which ends the loop.
                currentFolder = currentFolder.SubFolders.FirstOrDefault(f => f.Name.Equals(pathParts[level], StringComparison.OrdinalIgnoreCase))!;
            }

            return currentFolder!;
        }
    }
}

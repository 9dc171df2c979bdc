using System.Collections.Generic;

namespace TordaTor
{
    /// <summary>
    /// One batch of folders in ScanPerm's queue, with the flags that tell whether its
    /// enumeration and its processing are done.
    /// </summary>
    class FolderListCol
    {
        public List<string> m_ListFolderName = new List<string>();

        public bool bFolderEnumComplete = false;

        public bool bFolderProcessComplete = false;

        public void add(string strFolderName)
        {
            m_ListFolderName.Add(strFolderName);
        }
    }
}

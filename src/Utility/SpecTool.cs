/*
 * Keeps a Spec.txt file in Unity's persistent data folder: CheckSpec creates it empty when missing
 * and WriteSpec replaces its whole contents.
 */
using System.IO;
using UnityEngine;
using Utility.Singleton;


namespace Utility
{
    public class SpecTool : Singleton<SpecTool>
    {
        /// <summary>
        /// Read once, when the singleton instance is created.
        /// </summary>
        private string _persistentDataPath = Application.persistentDataPath;
        private string _fileName = "Spec.txt";

        public void CheckSpec()
        {
            string path = _persistentDataPath + "/" + _fileName;
            FileInfo fileInfo = new FileInfo(path);

            // An existing file is left as it is; only a missing one is created, and it is empty.
            if (!fileInfo.Exists)
            {
                FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write);
                StreamWriter sw = new StreamWriter(fs);

                sw.Write("");

                sw.Flush();
                sw.Close();
                fs.Close();
            }
        }

        public void WriteSpec(string str)
        {
            // File.WriteAllText creates the file if needed and overwrites anything already there,
            // so CheckSpec need not run first.
            File.WriteAllText(Path.Combine(_persistentDataPath, _fileName), str);
        }

    }
}

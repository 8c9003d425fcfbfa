/*
 * Loads a text file into a list, one entry per line, and checks whether a name is in it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Dradario.Bribera.Integration.Visma.Service.Data
{
    [Serializable]
    public class ProcessedFiles
    {
        public List<string> FileList { get; set; }

        public ProcessedFiles(string Filename)
        {
            Load(Filename);
        }

        public void Load(string filename)
        {
            FileList = new List<string>();

            // Any read error, such as a missing file, is swallowed, leaving the list empty or
            // holding only the lines read so far.
            try
            {
                using (StreamReader sr = new StreamReader(filename))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        FileList.Add(line);
                    }
                }
            }
            catch { }
        }

        public bool Exists(string name)
        {
            // Exact, case-sensitive match against whole lines.
            return FileList.Contains(name);
        }
    }
}

/*
 * Holds a note as a WCF data contract: a time, a text, a customer id and a list of items. The
 * class has no constructor, so on a new note the strings and Items are null and NoteTime is
 * DateTime.MinValue.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Runtime.Serialization;

namespace DradaRio.Bribera.ISUVisma.ServiceLibrary
{
    [DataContract]
    public class Note
    {

        [DataMember]
        public DateTime NoteTime { get; set; }

        [DataMember]
        public string Text { get; set; }

        [DataMember]
        public string CustomerId { get; set; }

        [DataMember]
        public List<Item> Items { get; set; }

        /// <summary>
        /// Items has no initialiser, so a null Items prints no items.
        /// </summary>
        public override string ToString()
        {
            string noteString = string.Format("Note:\n{0}\n{1}\n{2}", NoteTime, Text, CustomerId);
            foreach (var item in Items ?? new List<Item>())
            {
                // Each item's own ToString begins with a newline, so adding another one here
                // leaves a blank line before each item.
                noteString = noteString + "\n" + item.ToString();
            }
            return noteString;
        }
 
    }
}

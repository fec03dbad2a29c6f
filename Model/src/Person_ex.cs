/*
 * Extends Person with two pairs of display strings and a list of FileURL entries, which starts
 * null.
 */
using System.Collections.Generic;

namespace Model
{
    public class Person_ex : Person
    {
        public string edu_text { get; set; }
        public string edu_text2 { get; set; }

        public string departnames { get; set; }
        public string departnames2 { get; set; }

        public List<FileURL> filelist { get; set; }
    }
}

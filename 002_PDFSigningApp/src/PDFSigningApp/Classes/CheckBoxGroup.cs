/*
 * Collects checkbox field positions under one name; the constructor starts Fields as an empty
 * list, so a new group can be added to at once.
 */
using System.Collections.Generic;

namespace PDFSigningApp.Classes
{
    class CheckBoxGroup
    {
        public string Name { get; set; }
        public System.Collections.Generic.List<CheckBoxFieldPosition> Fields { get; set; }
        public CheckBoxGroup()
        {
            Fields = new List<CheckBoxFieldPosition>();
        }
    }
}

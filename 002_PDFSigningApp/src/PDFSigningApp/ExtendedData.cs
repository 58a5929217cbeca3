/*
 * Holds one string key that starts as a new random GUID for each instance and can be read or
 * replaced through two accessors.
 */
using System;
using System.Runtime.InteropServices;

namespace PDFSigningApp
{
    [ComVisible(false)]
    public class ExtendedData
    {
        private string key = Guid.NewGuid().ToString();

        public string GetKey()
        {
            return this.key;
        }

        public void SetKey(string key)
        {
            this.key = key;
        }
    }
}

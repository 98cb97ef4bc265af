/*
 * Wraps a private Dictionary keyed by ContactInformationType so BatchGetContactInformation can
 * return its results through the COM dictionary interface, with both key lookup and positional
 * access.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Office.Uc;

namespace OfficeIntegrationServer.Uc.Contact
{
    /// <summary>
    /// Provides an implementation of a ContactInformationDictionary using a Dictionary that maps
    /// ContactInformationType to results returned from GetContactInformation.
    /// </summary>
    [ComVisible(true)]
    public class OfficeContactInformationDictionary : ContactInformationDictionary, IContactInformationDictionary
    {
        public int Count
        {
            get => internalDict.Count;
        }

        public ContactInformationType[] Keys
        {
            // Keys and Values build a new array on every read, so changing a returned array leaves
            // the dictionary untouched.
            get => internalDict.Keys.ToArray();
        }

        public object[] Values
        {
            get => internalDict.Values.ToArray();
        }

        public object this[ContactInformationType key]
        {
            // Throws KeyNotFoundException for a missing key; TryGetValue returns false instead.
            get { return internalDict[key]; }
            set { internalDict[key] = value; }
        }

        public bool ContainsKey(ContactInformationType key) => internalDict.ContainsKey(key);

        /// <summary>
        /// Each positional call enumerates from the start; Keys and Values enumerate in matching
        /// order, so GetKeyAt(i) pairs with GetValueAt(i).
        /// </summary>
        public ContactInformationType GetKeyAt(int index) => internalDict.Keys.ElementAt(index);
        public object GetValueAt(int index) => internalDict.Values.ElementAt(index);
        public bool TryGetValue(ContactInformationType key, out object value) => internalDict.TryGetValue(key, out value);

        private readonly Dictionary<ContactInformationType, object> internalDict = new Dictionary<ContactInformationType, object>();
    }
}

/*
 * Holds one entry for a connection combo box: an address, a name and the text to show. ToString
 * returns the shown text, so the list displays that text.
 */
using System.Windows;

namespace SmartTweezers_BT_Util.Manager
{
    public class ItemCombobox
    {

        public ItemCombobox(string mValue)
        {
            this.Address = mValue;
            this.Name = mValue;
            this.Show = mValue;
        }

        /// <summary>
        /// Bluetooth entries show the given short text while keeping the id as Address.
        /// </summary>
        public ItemCombobox(string mValue, string id, string lastFiveCharacters)
        {
            this.IsBluethoot = true;
            this.Address = id;
            this.Name = mValue;
            this.Show = lastFiveCharacters;
        }

        public bool IsConnected { get; set; }

        public bool IsBluethoot { get; set; }
        public string Address { get; set; }
        public string Name { get; set; }

        public string Show { get; set; }

        public override string ToString()
        {
            return this.Show.ToString();
        }
    }
}

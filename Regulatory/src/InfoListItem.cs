/*
 * Holds a name and value pair for display.
 */
namespace Regulatory
{
    public class InfoListItem
    {
        private string itemName;
        private string itemValue;

        public string ItemName
        {
            get { return itemName; }
            set { itemName = value; }
        }

        public string ItemValue
        {
            get { return itemValue; }
            set { itemValue = value; }
        }

        /// <summary>
        /// True only when both name and value are non-null and non-empty.
        /// </summary>
        public bool IsValid
        {
            get { return (!string.IsNullOrEmpty(this.ItemName) && !string.IsNullOrEmpty(this.ItemValue)); }
        }
    }
}

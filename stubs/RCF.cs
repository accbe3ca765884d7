// Stand-in for RCF, the outside library that drives the tuner device. Neither the library nor
// the device is on this machine. This Tuner only does what the device does when told: it reports
// a new button or dropdown state back through Button or Dropdown.
namespace RCF
{
    public delegate void ItemDataEventHandler(object sender, ItemDataEventArgs e);

    public class ItemDataEventArgs
    {
        private string _item;
        private string _data;

        public ItemDataEventArgs(string item, string data)
        {
            this._item = item;
            this._data = data;
        }

        public string Item
        {
            get
            {
                return this._item;
            }
        }

        public string Data
        {
            get
            {
                return this._data;
            }
        }
    }

    public class Tuner
    {
        public event ItemDataEventHandler FirmwareVer;
        public event ItemDataEventHandler Fault;
        public event ItemDataEventHandler Button;
        public event ItemDataEventHandler List;
        public event ItemDataEventHandler Dropdown;
        public event ItemDataEventHandler Meter;

        public void SetButton(string name, string value)
        {
            if (this.Button != null) this.Button(this, new ItemDataEventArgs(name, value));
        }

        public void SetDropdown(string name, string value)
        {
            if (this.Dropdown != null) this.Dropdown(this, new ItemDataEventArgs(name, value));
        }
    }
}

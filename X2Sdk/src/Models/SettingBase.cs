/*
 * Base for keyed, named settings that store one value of type T. It raises PropertyChanged with
 * the name Value after every assignment, whether or not the value changed. Subclasses override
 * Value to validate, then call this setter to store.
 */
using System;
using System.ComponentModel;

namespace X2Sdk.Models
{
    public class SettingBase<T> : INotifyPropertyChanged, ISettingBase
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public string Key
        {
            get;
            private set;
        }

        public string Name
        {
            get;
            private set;
        }

        public virtual T Value
        {
            get { return value; }
            set
            {
                // For value types such as bool or double this comparison is always false, so only
                // reference-typed values such as enum entries are rejected.
                if (value == null)
                    throw new ArgumentNullException("value");

                this.value = value;

                var ev = PropertyChanged;
                if (ev != null)
                    ev(this, new PropertyChangedEventArgs("Value"));
            }
        }

        internal SettingBase(string key, string name)
        {
            if (key == null)
                throw new ArgumentNullException("key");
            if (name == null)
                throw new ArgumentNullException("name");

            Key = key;
            Name = name;
        }

        private T value;
    }
}

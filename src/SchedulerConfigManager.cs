/*
 * Configuration element types: a generic collection base that creates elements of its type
 * argument and offers a typed indexer, and an item element with two required attributes, Schedule
 * and Provider.
 */
namespace Kingdee.BOS.Schedule.Core
{
    /// <summary>
    /// Still abstract because it does not override GetElementKey, so each concrete collection must
    /// supply the key for its elements.
    /// </summary>
    public abstract class ElementCollection<T> : System.Configuration.ConfigurationElementCollection where T : System.Configuration.ConfigurationElement, new()
    {
        public override System.Configuration.ConfigurationElementCollectionType CollectionType
        {
            get { return System.Configuration.ConfigurationElementCollectionType.BasicMap; }
        }

        protected override System.Configuration.ConfigurationElement CreateNewElement()
        {
            return new T();
        }

        /// <summary> 
        /// 索引器 
        /// </summary> 
        public new T this[int index]
        {
            get { return (T)BaseGet(index); }
            set
            {
                // The setter replaces an element in place: any element at the index is removed,
                // then the value is inserted at that same position.
                if (BaseGet(index) != null)
                {
                    base.BaseRemoveAt(index);
                }
                BaseAdd(index, value);
            }
        }
    }

    [System.Serializable]
    public class ItemElement : System.Configuration.ConfigurationElement
    {
        /// <summary>
        /// IsRequired makes configuration loading fail when an item lacks this attribute; Provider
        /// below works the same way.
        /// </summary>
        [System.Configuration.ConfigurationProperty("Schedule", IsRequired = true)]
        public string Schedule
        {
            get { return (string)this["Schedule"]; }
            set { this["Schedule"] = value; }
        }
        [System.Configuration.ConfigurationProperty("Provider", IsRequired = true)]
        public string Provider
        {
            get { return (string)this["Provider"]; }
            set { this["Provider"] = value; }
        }
    }
}

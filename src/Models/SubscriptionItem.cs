/*
 * Data contracts for a list of subscription items, each carrying an ID, currency, price, tax rate,
 * billing period, type, subtype and description.
 */
using System;
using System.Runtime.Serialization;

namespace JalveRen.Models
{
    [DataContract]
    public class SubscriptionItemsResponse
    {
        [DataMember(Name = "list")]
        public SubscriptionItem[] Items { get; set; }
    }

    [DataContract]
    public class SubscriptionItem
    {
        [DataMember(Name = "item_id")]
        public int ID { get; set; }
        
        [DataMember(Name = "currency")]
        public string Currency { get; set; }

        /// <summary>
        /// Price and tax rate are whole numbers kept exactly as received; nothing here scales or
        /// converts them.
        /// </summary>
        [DataMember(Name = "price")]
        public int Price { get; set; }

        [DataMember(Name = "tax_rate")]
        public int TaxRate { get; set; }

        [DataMember(Name = "period")]
        public string Period { get; set; }
        
        [DataMember(Name = "item_type")]
        public string Type { get; set; }
        
        [DataMember(Name = "sub_type")]
        public string SubType { get; set; }
        
        [DataMember(Name = "description")]
        public string Description { get; set; }

    }

}

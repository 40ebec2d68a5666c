// Stand-in of Unity IAP's Product: a product of the store with its last receipt.
namespace UnityEngine.Purchasing
{
    public class Product
    {
        internal Product(ProductDefinition definition, ProductMetadata metadata)
        {
            this.definition = definition;
            this.metadata = metadata;
        }

        public ProductDefinition definition { get; }
        public ProductMetadata metadata { get; internal set; }
        public bool availableToPurchase { get; internal set; } = true;
        public string transactionID { get; internal set; }
        public string receipt { get; internal set; }
    }
}

// Stand-in of Unity IAP's ProductDefinition: a product's id and type.
namespace UnityEngine.Purchasing
{
    public class ProductDefinition
    {
        public ProductDefinition(string id, ProductType type) : this(id, id, type) { }

        public ProductDefinition(string id, string storeSpecificId, ProductType type)
        {
            this.id = id;
            this.storeSpecificId = storeSpecificId;
            this.type = type;
        }

        public string id { get; }
        public string storeSpecificId { get; }
        public ProductType type { get; }
        /// <summary>
        /// Always true here, unlike Unity IAP's constructor argument.
        /// </summary>
        public bool enabled => true;
    }
}

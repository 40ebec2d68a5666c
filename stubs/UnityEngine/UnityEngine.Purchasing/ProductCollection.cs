// Stand-in of Unity IAP's ProductCollection: the configured products by id.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Purchasing
{
    public class ProductCollection
    {
        private readonly List<Product> _products;

        internal ProductCollection(List<Product> products)
        {
            _products = products;
        }

        public Product[] all => _products.ToArray();
        public HashSet<Product> set => new HashSet<Product>(_products);

        /// <summary>
        /// Matches definition.id only, unlike Unity, which falls back to store-specific ids.
        /// </summary>
        public Product WithID(string id) => _products.FirstOrDefault(p => p.definition.id == id);
    }
}

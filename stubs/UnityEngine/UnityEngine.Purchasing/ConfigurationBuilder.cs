// Stand-in of Unity IAP's ConfigurationBuilder: the products to offer and the store configurations.
using System.Collections.Generic;

namespace UnityEngine.Purchasing
{
    public class ConfigurationBuilder
    {
        private readonly GooglePlayConfiguration _googlePlay = new GooglePlayConfiguration();

        private ConfigurationBuilder() { }

        internal List<ProductDefinition> ProductDefinitions { get; } = new List<ProductDefinition>();
        public HashSet<ProductDefinition> products => new HashSet<ProductDefinition>(ProductDefinitions);

        /// <summary>
        /// The modules are ignored here, unlike Unity IAP, where they supply the store and its
        /// configurations.
        /// </summary>
        public static ConfigurationBuilder Instance(IPurchasingModule first, params IPurchasingModule[] rest) => new ConfigurationBuilder();

        public ConfigurationBuilder AddProduct(string id, ProductType type)
        {
            ProductDefinitions.RemoveAll(p => p.id == id);
            ProductDefinitions.Add(new ProductDefinition(id, type));
            return this;
        }

        public T Configure<T>() where T : IStoreConfiguration
        {
            if (_googlePlay is T t) return t;
            return default;
        }
    }
}

/*
 * Exposes one shared, memberless Store instance through Get().
 */
using Newtonsoft.Json.Linq;
using WpfApp.http;
using WpfApp.utils;

namespace WpfApp.model
{
    class Store
    {
        private static Store store = new Store();
        public static Store Get()
        {
            return store;
        }

    }
}

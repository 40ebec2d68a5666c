// Stand-in of Firebase's FirebaseApp: nothing native is needed, so every dependency is available.
using System.Threading.Tasks;

namespace Firebase
{
    public sealed class FirebaseApp
    {
        public static Task<DependencyStatus> CheckAndFixDependenciesAsync()
        {
            return Task.FromResult(DependencyStatus.Available);
        }
    }
}

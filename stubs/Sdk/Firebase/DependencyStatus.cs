// Stand-in of Firebase's DependencyStatus: the result of the dependency check.
namespace Firebase
{
    public enum DependencyStatus
    {
        Available,
        UnavailableOther,
    }
}

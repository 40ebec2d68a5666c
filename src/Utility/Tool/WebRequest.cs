/*
 * Declares three CallAPI contracts: one parameterless and two generic ones, each taking a single
 * argument of type T.
 */
namespace Utility.Tool
{
    public interface IWebRequestGet
    {
        void CallAPI();
    }

    public interface IWebRequestGet<T>
    {
        void CallAPI(T data);
    }

    public interface IWebRequestPost<T>
    {
        void CallAPI(T data);
    }
}

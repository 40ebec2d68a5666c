namespace Utility.Singleton
{
    /// <summary>
    /// Lazily created single instance of a plain class, reached as <c>Singleton&lt;T&gt;.Inst</c>
    /// or, for a class deriving from it, as <c>T.Inst</c>.
    /// </summary>
    public class Singleton<T> where T : class, new()
    {
        private static T _inst;

        public static T Inst => _inst ??= new T();
    }
}

namespace UnityEngine.AddressableAssets
{
    /// <summary>The outcome of an awaited Addressables load.</summary>
    public readonly struct OperationResult<T>
    {
        public readonly bool Succeeded;
        public readonly T Value;

        public OperationResult(bool succeeded, T value)
        {
            Succeeded = succeeded;
            Value = value;
        }
    }
}

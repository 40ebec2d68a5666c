using System;

namespace Utility
{
    /// <summary>
    ///  PipeArgs
    /// </summary>
    public class PipeArgs : InitializeArgs
    {
        /// <summary>
        /// 執行環境
        /// </summary>
        public Environment AppEnvironment;
    }
}

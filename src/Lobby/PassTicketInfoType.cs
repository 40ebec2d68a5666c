namespace Lobby
{
    /// <summary>
    /// 通行證查詢回傳類型。
    /// </summary>
    public class PassTicketInfoType
    {
        /// <summary>
        /// The only query result type defined here, with the value 0.
        /// </summary>
        public const int General = 0;
    }
}

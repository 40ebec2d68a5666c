/*
 * Empty serializable class declaring no fields or members.
 */
using System;

namespace Utility
{
    [Serializable]
    public class RequestData
    {
    }
}


/*
 * InitializeArgs subclass adding a single Token string for initialization.
 */
namespace Utility
{
    public class GammaCreateOrLoginArgs : InitializeArgs
    {
        public string Token;
    }
}

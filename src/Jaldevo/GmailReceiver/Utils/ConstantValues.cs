/*
 * Holds the name of the References mail header as a constant.
 */
namespace Jaldevo.GmailReceiver.Utils
{
    public static class ConstantValues
    {
        public const string kHeaderReferences = "References";
    }
}

// A stand-in of the EM2S platform: preconditions that need no code contracts rewriter.
namespace System.LanguageFeatures;

public static class ContractReboot
{
    public static void Requires<TException>(bool condition)
        where TException : Exception, new()
    {
        if (!condition)
        {
            throw new TException();
        }
    }
}

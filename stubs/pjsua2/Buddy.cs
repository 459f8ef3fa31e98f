// Stand-in for the PJSUA2 C# binding's Buddy: a remote party of an account that instant
// messages are sent to.
using System;

public class Buddy : IDisposable
{
    private Account _account;

    public void create(Account acc, BuddyConfig cfg)
    {
        if (acc == null || !acc.isValid())
            throw PjError.Make("create", "Invalid value or argument", "PJ_EINVAL");
        if (cfg == null || !cfg.uri.Contains("sip:"))
            throw PjError.Make("create", "Invalid URI", "PJSIP_EINVALIDURI");
        _account = acc;
    }

    public void sendInstantMessage(SendInstantMessageParam prm)
    {
        if (_account == null || !_account.isValid())
            throw PjError.Make("sendInstantMessage", "Invalid value or argument", "PJ_EINVAL");
    }

    public virtual void Dispose()
    {
        _account = null;
    }
}

// Stand-in for the PJSUA2 C# binding's Buddy: a remote party of an account that instant
// messages are sent to. The stand-in records each message on the account
// (Account.RecordedSentMessages()).
using System;

public class Buddy : IDisposable
{
    private Account _account;
    private BuddyConfig _config;

    public void create(Account acc, BuddyConfig cfg)
    {
        if (acc == null || !acc.isValid())
            throw PjError.Make("create", "Invalid value or argument", "PJ_EINVAL");
        if (cfg == null || !cfg.uri.Contains("sip:"))
            throw PjError.Make("create", "Invalid URI", "PJSIP_EINVALIDURI");
        _account = acc;
        _config = cfg;
    }

    public void sendInstantMessage(SendInstantMessageParam prm)
    {
        if (_account == null || !_account.isValid())
            throw PjError.Make("sendInstantMessage", "Invalid value or argument", "PJ_EINVAL");
        _account.RecordSentMessage(_config.uri, prm.content);
    }

    public virtual void Dispose()
    {
        _account = null;
    }
}

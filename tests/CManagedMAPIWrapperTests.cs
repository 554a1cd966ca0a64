/*
 * Exercises the wrapper through Simple MAPI and checks what SendEmail writes to the mailbox
 * directory, one file per sent mail. xUnit builds a new instance for each test, so this
 * constructor runs before every test. It empties the mailbox and recreates notes.txt, so file
 * counts and Assert.Single start from zero. The helpers give an initialized Simple MAPI wrapper
 * and a fixed recipient set. The tests then compare return codes, LastSMAPIError and mailbox
 * contents.
 */
using System.IO;
using ManagedMAPIWrapper;
using Xunit;

// one class, so that no two tests use mailbox/ at once
public class CManagedMAPIWrapperTests
{
    private const int OK = CManagedMAPIWrapper.nEMAILERROR_OK;

    public CManagedMAPIWrapperTests()
    {
        // The recursive delete removes mails left by earlier tests. The directory is not recreated
        // here, so a test can check that it is still missing.
        if (Directory.Exists("mailbox"))
            Directory.Delete("mailbox", true);
        File.WriteAllText("notes.txt", "notes");
    }

    /// <summary>
    /// Init has to succeed before the API is chosen, and the test fails at once if it does not.
    /// </summary>
    private static CManagedMAPIWrapper NewSMAPIWrapper()
    {
        CManagedMAPIWrapper wrapper = new CManagedMAPIWrapper();
        Assert.Equal(OK, wrapper.Init());
        wrapper.MailAPIToBeUsed = (int)CManagedMAPIWrapper.enMailAPIs.SMAPI;
        return wrapper;
    }

    /// <summary>
    /// Names pair with addresses by position: Ann goes with the first TO and Bob has no name. CCs
    /// have no names at all, so the tests see how missing names are filled in.
    /// </summary>
    private static void SetRecipients(CManagedMAPIWrapper wrapper)
    {
        wrapper.TOs = new[] { "ann@example.com", "bob@example.com" };
        wrapper.TONames = new[] { "Ann" };
        wrapper.CCs = new[] { "cid@example.com" };
        wrapper.BCCs = new[] { "dan@example.com" };
        wrapper.BCCNames = new[] { "Dan" };
    }

    [Fact]
    public void InitFindsSimpleMAPIOnlyAndLoadsAgainAfterDeInit()
    {
        CManagedMAPIWrapper wrapper = new CManagedMAPIWrapper();
        Assert.Equal(OK, wrapper.Init());
        Assert.True(wrapper.SMAPIAvailable);
        Assert.False(wrapper.xMAPIAvailabe);
        Assert.Equal(OK, wrapper.DeInit());
        Assert.Equal(OK, wrapper.Init());
    }

    [Fact]
    public void SendEmailLeavesOneMailWithEveryRecipientAndAttachment()
    {
        CManagedMAPIWrapper wrapper = NewSMAPIWrapper();
        SetRecipients(wrapper);
        wrapper.AttachmentPaths = new[] { "notes.txt" };
        wrapper.DisplayMailDialog = true;
        wrapper.AllowUserLogin = true;
        wrapper.ParentWindow = 7;
        Assert.Equal(OK, wrapper.SendEmail());
        // A recipient without a name is written with its address as the name. Lines follow the
        // order To, Cc, Bcc and then attachments.
        Assert.Equal("Flags: 9\nWindow: 7\nTo: Ann <ann@example.com>\nTo: bob@example.com <bob@example.com>\n"
            + "Cc: cid@example.com <cid@example.com>\nBcc: Dan <dan@example.com>\nAttachment: notes.txt\n",
            File.ReadAllText(Assert.Single(Directory.GetFiles("mailbox"))));
    }

    [Fact]
    public void CallsFailWithoutWhatTheyNeedAndSendNoMail()
    {
        CManagedMAPIWrapper wrapper = NewSMAPIWrapper();
        // These three calls fail for lack of recipients, an open session and a logon, in that
        // order.
        Assert.Equal(CManagedMAPIWrapper.nEMAILERROR_NORECIPS, wrapper.SendEmail());
        Assert.Equal(CManagedMAPIWrapper.nEMAILERROR_NOSESSION, wrapper.GetNumberOfMessages());
        Assert.Equal(CManagedMAPIWrapper.nEMAILERROR_LOGOFFFAILED, wrapper.EndReceiveMails());
        wrapper.TOs = new[] { "ann@example.com" };
        wrapper.AttachmentPaths = new[] { "notes.txt", "missing.txt" };
        // One missing attachment fails the whole send even though notes.txt exists. The check on
        // the mailbox below shows that nothing was written.
        Assert.Equal(CManagedMAPIWrapper.nEMAILERROR_SENDFAILED, wrapper.SendEmail());
        Assert.Equal(11, wrapper.LastSMAPIError);
        // Choosing xMAPI is refused even with recipients set, because Init reported it
        // unavailable.
        wrapper.MailAPIToBeUsed = (int)CManagedMAPIWrapper.enMailAPIs.xMAPI;
        Assert.Equal(CManagedMAPIWrapper.nEMAILERROR_APINOTSUPPORTED, wrapper.SendEmail());
        Assert.False(Directory.Exists("mailbox"));
    }

    [Fact]
    public void VectorsReadBackAsSetAndEmptyAfterReset()
    {
        // The properties round-trip without Init, and the reset leaves empty arrays rather than
        // null.
        CManagedMAPIWrapper wrapper = new CManagedMAPIWrapper();
        SetRecipients(wrapper);
        wrapper.CCNames = new[] { "Cid" };
        wrapper.AttachmentPaths = new[] { "notes.txt" };
        Assert.Equal(new[] { "ann@example.com", "bob@example.com" }, wrapper.TOs);
        Assert.Equal(new[] { "Cid" }, wrapper.CCNames);
        Assert.Equal(new[] { "notes.txt" }, wrapper.AttachmentPaths);
        Assert.Equal(OK, wrapper.ResetSendProperties());
        Assert.All(new[] { wrapper.TONames, wrapper.CCNames, wrapper.BCCNames, wrapper.TOs, wrapper.CCs, wrapper.BCCs, wrapper.AttachmentPaths }, Assert.Empty);
    }

    [Fact]
    public void ReceiveSessionCountsTheMailsInTheMailbox()
    {
        CManagedMAPIWrapper wrapper = NewSMAPIWrapper();
        wrapper.TOs = new[] { "ann@example.com" };
        Assert.Equal(OK, wrapper.SendEmail());
        Assert.Equal(OK, wrapper.SendEmail());
        Assert.Equal(OK, wrapper.BeginReceiveMails());
        Assert.Equal(2, wrapper.GetNumberOfMessages());
        // The count goes from 2 to 3 within one session, so GetNumberOfMessages reads the mailbox
        // on each call instead of keeping a snapshot from BeginReceiveMails.
        Assert.Equal(OK, wrapper.SendEmail());
        Assert.Equal(3, wrapper.GetNumberOfMessages());
        Assert.Equal(OK, wrapper.EndReceiveMails());
        Assert.Equal(CManagedMAPIWrapper.nEMAILERROR_NOSESSION, wrapper.GetNumberOfMessages());
    }

    [Fact]
    public void DisplayAddressBookHandsBackTheRecipientsByClass()
    {
        // The recipients come back split by class, with bob and cid given their addresses as
        // names.
        CManagedMAPIWrapper wrapper = NewSMAPIWrapper();
        SetRecipients(wrapper);
        Assert.Equal(OK, wrapper.DisplayAddressBook());
        Assert.Equal(new[] { "ann@example.com", "bob@example.com" }, wrapper.TOs);
        Assert.Equal(new[] { "Ann", "bob@example.com" }, wrapper.TONames);
        Assert.Equal(new[] { "cid@example.com" }, wrapper.CCs);
        Assert.Equal(new[] { "cid@example.com" }, wrapper.CCNames);
        Assert.Equal(new[] { "dan@example.com" }, wrapper.BCCs);
        Assert.Equal(new[] { "Dan" }, wrapper.BCCNames);
    }
}

using System;
using ManagedMAPIWrapper;

// sends a mail to one address with attachments through Simple MAPI, then counts the messages of a receive session
if (args.Length == 0)
{
    Console.Error.WriteLine("usage: Example ADDRESS [ATTACHMENT ...]");
    return 1;
}
CManagedMAPIWrapper wrapper = new CManagedMAPIWrapper();
Console.WriteLine($"Init {wrapper.Init()}, SMAPIAvailable {wrapper.SMAPIAvailable}, xMAPIAvailabe {wrapper.xMAPIAvailabe}");
wrapper.MailAPIToBeUsed = (int)CManagedMAPIWrapper.enMailAPIs.SMAPI;
wrapper.TOs = new[] { args[0] };
wrapper.AttachmentPaths = args[1..];
Console.WriteLine($"SendEmail {wrapper.SendEmail()}, LastSMAPIError {wrapper.LastSMAPIError}");
Console.WriteLine($"BeginReceiveMails {wrapper.BeginReceiveMails()}");
Console.WriteLine($"GetNumberOfMessages {wrapper.GetNumberOfMessages()}, LastSMAPIError {wrapper.LastSMAPIError}");
Console.WriteLine($"EndReceiveMails {wrapper.EndReceiveMails()}");
Console.WriteLine($"DeInit {wrapper.DeInit()}");
return 0;

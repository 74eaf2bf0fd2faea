// Sends one email: Send.cs <to-address> <to-name> <subject> <body> [attachment paths...]
#:project ../src/Velrofen.Emailer.csproj
var sent = await new Velrofen.Emailer.Emailer.Emailer().CreateAndSendEmail(args[0], args[1], args[2], args[3], attachments: args[4..]);
Console.WriteLine(sent ? "Email sent." : "Email not sent.");

/*
 * Runs one card sale from the command line: it configures a terminal, prints its status events,
 * auto-accepts its confirmations, pairs if required, logs in, runs the sale and prints the result.
 * It exits 1 on pairing or login failure, 0 if authorised, 2 otherwise.
 */
using System;
using Callevan.Pos.Bridge;

// A till taking one card sale: example <port> <hostname> <amount in pence> [password||username]
var port = int.Parse(args[0]);
var terminal = TerminalFactory.Create(port);
terminal.TerminalConfiguration.Hostname = args[1];
terminal.TerminalConfiguration.Port = port;
// The credentials argument is optional; without it, nothing is assigned to Credentials.
if (args.Length > 3)
{
    terminal.TerminalConfiguration.Credentials = args[3];
}

terminal.StatusUpdate += (sender, e) => Console.WriteLine($"Status: {e.Status} {e.Message}");
// Every confirmation request is answered yes, so the sale never waits for an operator.
terminal.ConfirmationRequest += (sender, e) => e.Continue = true;

if (terminal.TerminalCapabilities.RequiresPairing &&
    !terminal.Pair(terminal.TerminalConfiguration.Username, terminal.TerminalConfiguration.Password))
{
    Console.WriteLine($"Pairing failed: {terminal.LastError?.Message}");
    return 1;
}

if (!terminal.SharedLogin())
{
    Console.WriteLine($"Login failed: {terminal.LastError?.Message}");
    return 1;
}

var result = terminal.StartTransaction(TransactionType.Sale, int.Parse(args[2]));
var detail = terminal.TransactionDetail;
Console.WriteLine($"Result: {result}");
Console.WriteLine($"Authorisation: {detail.AuthorisationMessage}");
Console.WriteLine($"Card: {detail.CardType} {detail.CardNumber}");
Console.WriteLine($"Receipt: {detail.ReceiptNumber}");
// LastError is printed even when a result came back.
if (terminal.LastError != null)
{
    Console.WriteLine($"Last error: {terminal.LastError.Message}");
}

terminal.Logout();
terminal.Close();
return result == TransactionResult.Authorised ? 0 : 2;

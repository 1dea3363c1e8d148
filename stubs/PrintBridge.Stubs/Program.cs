// Stand-in tools for trying the agent: "send" is the signing client (the web page and its signing
// server), "printer" is a printer on a loopback TCP port.
using Renvatix.PrintBridge.Stubs;

return args.FirstOrDefault() switch
{
    "send" => await SigningClient.RunAsync(args[1..]),
    "printer" => await PrinterStandIn.RunAsync(args[1..]),
    _ => Usage(),
};

static int Usage()
{
    Console.Error.WriteLine("""
        kullanım:
          send COMMAND [PAYLOAD.json] [--port 8189] [--origin URL] [--key KEY.pem]
               [--v 2] [--reuse-nonce] [--bad-signature]
          printer [--port 9100] [--out printer.bin]
        """);
    return 2;
}

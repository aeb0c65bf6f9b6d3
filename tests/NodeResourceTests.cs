/*
 * Reads the node settings embedded as the Service.Node JSON resource and checks that
 * ReceiverOptions copies each one into its output.
 */
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

public class NodeResourceTests {
    [Fact]
    public void EmbeddedNodeSettingsReachTheReceiverFile() {
        Dictionary<string, object> nodeSettings;
        using (var stream = typeof(IxdeTec).Assembly.GetManifestResourceStream("Service.Node"))
        using (var reader = new StreamReader(stream))
            nodeSettings = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
        // ReceiverOptions throws unless each value has 1 to 256 characters from its restricted
        // set, so reaching the asserts also shows the embedded values are acceptable.
        string receiver = MivelixServicePolicy.ReceiverOptions("[options]\nstop-service = 'Y'\n",
            (string)nodeSettings["rendezvousServer"], (string)nodeSettings["relayServer"], (string)nodeSettings["serverKey"]);
        // Each value must appear single-quoted on its own CRLF-terminated line.
        Assert.Contains("custom-rendezvous-server = '" + nodeSettings["rendezvousServer"] + "'\r\n", receiver);
        Assert.Contains("relay-server = '" + nodeSettings["relayServer"] + "'\r\n", receiver);
        Assert.Contains("key = '" + nodeSettings["serverKey"] + "'\r\n", receiver);
    }
}

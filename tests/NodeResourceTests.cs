using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

public class NodeResourceTests {
    [Fact]
    public void EmbeddedNodeSettingsReachTheReceiverFile() {
        Dictionary<string, object> publics;
        using (var stream = typeof(IxdeTec).Assembly.GetManifestResourceStream("Service.Node"))
        using (var reader = new StreamReader(stream))
            publics = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
        string receiver = MivelixServicePolicy.ReceiverOptions("[options]\nstop-service = 'Y'\n",
            (string)publics["rendezvousServer"], (string)publics["relayServer"], (string)publics["serverKey"]);
        Assert.Contains("custom-rendezvous-server = '" + publics["rendezvousServer"] + "'\r\n", receiver);
        Assert.Contains("relay-server = '" + publics["relayServer"] + "'\r\n", receiver);
        Assert.Contains("key = '" + publics["serverKey"] + "'\r\n", receiver);
    }
}

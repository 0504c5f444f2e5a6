/*
 * Turns a raw text request into a protocol reply. Respond strips the end-of-message marker and
 * CRLF pairs, and Process takes the first word as the command. Numeric results are mapped to ACK
 * or ERR markers. The connect command stores its config path in configFile, which a later
 * disconnect on the same instance reuses.
 */
using System;

namespace CalriFen
{
    public class ServiceServer
    {

        const string EOM = "<|EOM|>";
        const string ACK = "<|ACK|>";
        const string ERR = "<|ERR|>";
        public string configFile;

        public string Respond(string requestRaw)
        {
            if (String.IsNullOrEmpty(requestRaw))
            {
                return ERR;
            }

            string response = null;

            try
            {
                response = Process(requestRaw.Replace(EOM, "").Replace("\r\n", ""));
            }
            catch
            {
                response = "1";
            }

            if (response == null) response = "1";
            // "0" becomes ACK and "1" becomes ERR; any other text, such as the stats pair "1024
            // 2048", is returned unchanged.
            switch (response)
            {
                case "0":
                    return ACK;
                case "1":
                    return ERR;
                default:
                    return response;  // For responses other than "0" or "1"
            }
        }

        private string Process(string request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));

            // Splitting into at most two parts keeps spaces inside the path: "connect C:\My
            // Files\a.conf" gives "connect" and "C:\My Files\a.conf".
            String[] requestArray = request.Split(new[] { ' ' }, 2);

            String command = requestArray[0];
            switch (command)
            {
                case "connect":
                    // A connect with no argument makes this index throw, which Respond catches and
                    // answers with ERR.
                    configFile = requestArray[1];
                    TunnelController.ToggleUp(configFile);
                    return "0";
                case "disconnect":
                    // Uses the path saved by the last connect on this instance, or null if there
                    // was none.
                    TunnelController.ToggleDown(configFile);
                    return "0";
                case "stats":
                    try
                    {
                        // Rates are read for a fixed config name, not for the stored configFile.
                        ulong[] results = TunnelController.getTransferRates("wgpreconf.conf");
                        return results[0] + " " + results[1];
                    }
                    catch(Exception)
                    {
                        return "1";
                    }
                default:
                    return "1";
            }
        }
    }
}

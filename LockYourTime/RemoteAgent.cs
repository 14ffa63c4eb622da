/*
 * Pairs this machine with a remote console over HTTP. Pair posts the code and device name as JSON
 * and turns a refusal that carries a response body into an InvalidOperationException. It then
 * reads the device id from the reply and persists the result through RemoteConfig. RemoteConfig
 * keeps the server address, device id and name as key=value lines in the same per-user folder as
 * the password files. Nothing is written unless the reply held a device id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace LockYourTime
{
    /// <summary>
    /// 远程配对：用配对码把本机绑定到家长的网页控制台（POST 服务器/api/pair）。
    /// </summary>
    public static class RemoteAgent
    {
        /// <summary>
        /// 发送配对码和设备名，取回设备编号并保存到 DataDir；配对码被拒或服务器连不上时抛出异常。
        /// </summary>
        public static RemoteConfig Pair(string server, string code, string deviceName)
        {
            var json = new JavaScriptSerializer();
            // Serializing a dictionary yields {"code":…,"deviceName":…}, and quotes or backslashes
            // in either value are escaped.
            string request = json.Serialize(new Dictionary<string, string> { { "code", code }, { "deviceName", deviceName } });
            string answer;
            using (var client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                try
                {
                    answer = client.UploadString(server.TrimEnd('/') + "/api/pair", request);
                }
                catch (WebException ex) when (ex.Response != null)
                {
                    // 服务器拒绝时，用它返回的 error 作为提示
                    using (var reader = new StreamReader(ex.Response.GetResponseStream(), Encoding.UTF8))
                    {
                        // When the refusal body is a JSON object with an error key, its text
                        // becomes the message; otherwise the WebException's message is used.
                        // Failures without any response skip this filter and reach the caller as
                        // WebException.
                        var refused = json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                        object error;
                        throw new InvalidOperationException(refused != null && refused.TryGetValue("error", out error) ? error.ToString() : ex.Message, ex);
                    }
                }
            }

            // Any non-null value is taken as the id and turned into text with ToString, so a
            // numeric id 7 is saved as "7".
            var reply = json.Deserialize<Dictionary<string, object>>(answer);
            object deviceId;
            if (reply == null || !reply.TryGetValue("deviceId", out deviceId) || deviceId == null)
                throw new InvalidOperationException("服务器没有返回设备编号");

            // The server address is saved exactly as passed, so a trailing slash is kept here even
            // though the request trimmed it.
            var config = new RemoteConfig { ServerUrl = server, DeviceId = deviceId.ToString(), DeviceName = deviceName };
            config.Save();
            return config;
        }
    }

    /// <summary>
    /// 配对结果，保存在 PasswordFileStore.DataDir\remote.ini（key=value）。
    /// </summary>
    public class RemoteConfig
    {
        public string ServerUrl { get; set; }
        public string DeviceId { get; set; }
        public string DeviceName { get; set; }

        public static string FilePath
        {
            get { return Path.Combine(PasswordFileStore.DataDir, "remote.ini"); }
        }

        public void Save()
        {
            Directory.CreateDirectory(PasswordFileStore.DataDir);
            // Each save overwrites any earlier pairing with exactly these three lines, in this
            // order.
            File.WriteAllLines(FilePath, new[] { "ServerUrl=" + ServerUrl, "DeviceId=" + DeviceId, "DeviceName=" + DeviceName }, Encoding.UTF8);
        }
    }
}

/*
 * Sends one SMS through the Netgsm REST API and sorts the reply into a queued, failed or unknown
 * outcome. Request builds an authenticated request, and SendAsync posts the message with it and
 * reads the code and jobid fields from the JSON reply. Network, timeout and parse errors become an
 * unknown outcome instead of exceptions.
 */
using System.Text;
using System.Text.Json;

internal record SendSms(string Message, bool Confirm, string RequestId);

internal record SmsOutcome(string Status, string JobId, string Message);

internal static class NetgsmGateway
{
    public static HttpRequestMessage Request(NetgsmConfig config, HttpMethod method, string resource)
    {
        // The resource is appended to the base with no separator, so a base set through
        // STS_NETGSM_URL must end in a slash.
        var request = new HttpRequestMessage(method, (Environment.GetEnvironmentVariable("STS_NETGSM_URL") ?? "https://api.netgsm.com.tr/sms/rest/v2/") + resource);
        // Basic authentication over "usercode:password", UTF-8 encoded and then Base64.
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
            "Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(config.Usercode + ":" + config.Password)));
        return request;
    }

    public static async Task<SmsOutcome> SendAsync(HttpClient client, NetgsmConfig config, string phone, string message, string reference)
    {
        try
        {
            using var request = Request(config, HttpMethod.Post, "send");
            request.Content = JsonContent.Create(new
            {
                msgheader = config.Header,
                messages = new[] { new { msg = message, no = phone } },
                encoding = "TR",
                iysfilter = config.IysFilter,
                appname = "BrideRio",
                referansID = reference
            });

            using var response = await client.SendAsync(request);
            var bodyText = await response.Content.ReadAsStringAsync();
            using var parsed = JsonDocument.Parse(bodyText);
            var root = parsed.RootElement;
            var resultCode = root.TryGetProperty("code", out var codeElement) ? codeElement.ToString() : "";
            var jobId = root.TryGetProperty("jobid", out var jobElement) ? jobElement.ToString() : "";

            // Queued needs HTTP success, code "00" and a non-empty jobid together; code "00" with
            // no jobid falls through to unknown.
            if (response.IsSuccessStatusCode && resultCode == "00" && jobId.Length > 0)
                return new("queued", jobId, "SMS Netgsm tarafından işleme alındı. Telefon teslimi Netgsm panelinden takip edilebilir.");
            // Any other non-empty code counts as a rejection, and its job id is dropped.
            if (resultCode.Length > 0 && resultCode != "00")
                return new("failed", "", "Netgsm gönderimi kabul etmedi. Hata kodu: " + resultCode + ". Hesap, başlık ve bakiyeyi kontrol edin.");
            return new("unknown", jobId, "Gönderim sonucu doğrulanamadı. Tekrar göndermeden önce Netgsm panelinden kontrol edin.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Only these three exception types are caught; any other error reaches the caller.
            return new("unknown", "", "Bağlantı / yanıt sorunu nedeniyle sonuç belirsiz. Tekrar göndermeden önce Netgsm panelinden kontrol edin.");
        }
    }
}

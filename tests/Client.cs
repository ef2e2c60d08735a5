/*
 * Drives the program's HTTP API from tests, one Client per logged-on user. Send builds a form post
 * to the endpoint, with the call name in the query string. The body is url-encoded, or multipart
 * when a file is attached. Bytes, Text, Json and Upload wrap Send and assert an OK status before
 * reading the reply. Each Client keeps its own cookies, so cookies set by the logon reply go out
 * with that client's later calls. Test parallelization is turned off for the whole assembly, so
 * tests run one at a time against the shared running program.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// One user of the running program: a cookie jar and calls to api.ashx (see test.sh).
/// </summary>
public class Client
{
    private static readonly string Url = Environment.GetEnvironmentVariable("API_URL") ?? "http://127.0.0.1:8080/api.ashx";
    /// <summary>
    /// The cookie container belongs to this instance, so two Clients logged on as different users
    /// never share cookies.
    /// </summary>
    private readonly HttpClient http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() });

    public static Client LogOn(string username, string password)
    {
        Client client = new Client();
        JToken logon = client.Json("CornerstoneServer.UserLogon", "username", username, "password", password, "address", "127.0.0.1");
        // The logon counts as successful only when the JSON reply's Value is 1; any other value
        // fails the calling test here.
        Assert.Equal(1, (int)logon["Value"]);
        return client;
    }

    /// <summary>
    /// Posts the call with its arguments given as name, value pairs, and a file when one is given.
    /// </summary>
    public HttpResponseMessage Send(string call, byte[] file, string fileName, params string[] args)
    {
        List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
        // args holds name, value pairs, so its length must be even. A pair whose value is null is
        // left out: ("a", "1", "b", null) posts only a=1.
        for (int i = 0; i < args.Length; i += 2)
            if (args[i + 1] != null)
                fields.Add(new KeyValuePair<string, string>(args[i], args[i + 1]));

        HttpContent content = new FormUrlEncodedContent(fields);
        // With a file, the same fields are sent again as multipart string parts, with the file
        // added last under the part name "file". The url-encoded content built above is then
        // replaced.
        if (file != null)
        {
            MultipartFormDataContent multipart = new MultipartFormDataContent();
            foreach (KeyValuePair<string, string> field in fields)
                multipart.Add(new StringContent(field.Value), field.Key);
            multipart.Add(new ByteArrayContent(file), "file", fileName);
            content = multipart;
        }
        // Blocks on .Result until the reply arrives; no status check is made here, so each caller
        // decides what counts as failure.
        return http.PostAsync(Url + "?call=" + call, content).Result;
    }

    public byte[] Bytes(string call, params string[] args)
    {
        HttpResponseMessage response = Send(call, null, null, args);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return response.Content.ReadAsByteArrayAsync().Result;
    }

    public string Text(string call, params string[] args)
    {
        HttpResponseMessage response = Send(call, null, null, args);
        string text = response.Content.ReadAsStringAsync().Result;
        // On a non-OK status, the reply body goes into the assertion message so the server's error
        // text shows in test output; Bytes asserts the status without it.
        Assert.True(response.StatusCode == HttpStatusCode.OK, call + ": " + text);
        return text;
    }

    public JToken Json(string call, params string[] args)
    {
        return JToken.Parse(Text(call, args));
    }

    public JToken Upload(string call, byte[] file, string fileName, params string[] args)
    {
        HttpResponseMessage response = Send(call, file, fileName, args);
        string text = response.Content.ReadAsStringAsync().Result;
        Assert.True(response.StatusCode == HttpStatusCode.OK, call + ": " + text);
        return JToken.Parse(text);
    }
}

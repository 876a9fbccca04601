// The SMS gateway's stand-in (not the gateway: it sends no SMS). An HTTP listener on loopback that
// takes the library's POST (a form whose field "xmldata" holds the XML of SMS_SEND elements, as
// communication.cs writes it, decoded as a form is: '+' as a space, %XX as UTF-8), checks each
// SMS_SEND's user and password against those it was started with and that it has a number and a
// text, and records the messages it accepts. It answers OK, or an error text saying what was wrong.
// GET /messages lists what it accepted, one "number<TAB>text" a line.
using System.Net;
using System.Text;
using System.Web;
using System.Xml;
using System.Xml.Linq;

namespace StandIns;

sealed class SmsGateway
{
    readonly HttpListener _listener = new();
    readonly string _user;
    readonly string _password;
    readonly List<string> _messages = new();

    public SmsGateway(int port, string user, string password)
    {
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _user = user;
        _password = password;
    }

    public void Start()
    {
        _listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                var context = _listener.GetContext();
                string answer;
                if (context.Request.HttpMethod == "GET")
                {
                    lock (_messages)
                        answer = string.Concat(_messages.Select(m => m + "\n"));
                }
                else
                {
                    using var reader = new StreamReader(context.Request.InputStream);
                    answer = Accept(reader.ReadToEnd());
                    Console.WriteLine("SMS gateway stand-in: " + answer);
                }
                var bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.ContentType = "text/plain; charset=utf-8";
                context.Response.OutputStream.Write(bytes);
                context.Response.Close();
            }
        }) { IsBackground = true }.Start();
    }

    string Accept(string body)
    {
        var data = HttpUtility.ParseQueryString(body)["xmldata"];
        if (data == null)
            return "ERROR: the form has no xmldata field";
        XDocument xml;
        try
        {
            xml = XDocument.Parse(data);
        }
        catch (XmlException ex)
        {
            return "ERROR: the XML does not parse: " + ex.Message;
        }

        var sends = xml.Descendants("SMS_SEND").ToList();
        if (sends.Count == 0)
            return "ERROR: no SMS_SEND in the XML";
        foreach (var sms in sends)
        {
            if ((string)sms.Attribute("user") != _user || (string)sms.Attribute("password") != _password)
                return "ERROR: wrong user or password";
            if (string.IsNullOrWhiteSpace((string)sms.Attribute("to")) || string.IsNullOrWhiteSpace(sms.Value))
                return "ERROR: each SMS_SEND needs a number (to) and a text";
        }

        lock (_messages)
            _messages.AddRange(sends.Select(s => (string)s.Attribute("to") + "\t" + s.Value));
        return "OK: " + sends.Count + " accepted";
    }
}

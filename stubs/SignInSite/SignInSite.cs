// A stand-in for the product's web site and sign-in service (not in the tree), written from the callers (010, 014,
// 028, 023): a small HTTP server bound to 127.0.0.1 answering the calls the code makes. Start: SignInSite.exe [port]
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;

namespace SignInSite
{
	public class Server : IDisposable
	{
		private readonly HttpListener _listener = new HttpListener();
		private readonly RSA _signingKey = RSA.Create(2048);
		private readonly ConcurrentDictionary<string, NameValueCollection> _codes = new ConcurrentDictionary<string, NameValueCollection>();

		public Server(int port = 0)
		{
			if (port == 0)
			{
				// Port 0 lets the OS choose a free loopback port; the probe reads that number and
				// stops so that HttpListener can bind the same port.
				var probe = new TcpListener(IPAddress.Loopback, 0);
				probe.Start();
				port = ((IPEndPoint)probe.LocalEndpoint).Port;
				probe.Stop();
			}
			BaseUrl = $"http://127.0.0.1:{port}/";
			_listener.Prefixes.Add(BaseUrl);
			_listener.Start();
			new Thread(Listen) { IsBackground = true }.Start();
		}

		/// <summary>The site URL, with a trailing slash; the authority is the same server.</summary>
		public string BaseUrl { get; }
		public string Authority => BaseUrl.TrimEnd('/');
		/// <summary>The user the sign-in page signs in (no password is asked).</summary>
		public string UserEmail { get; set; } = "me@company.example";

		public static void Main(string[] args)
		{
			using (var server = new Server(args.Length > 0 ? int.Parse(args[0]) : 5080))
			{
				Console.WriteLine("Sign-in site listening on " + server.BaseUrl + " (Enter or Ctrl+C stops it)");
				if (Console.ReadLine() == null) Thread.Sleep(Timeout.Infinite);
			}
		}

		private void Listen()
		{
			while (_listener.IsListening)
			{
				HttpListenerContext context;
				try { context = _listener.GetContext(); }
				catch (Exception) { return; }
				try { Answer(context.Request, context.Response); }
				catch (Exception ex) { Write(context.Response, 500, "text/plain", ex.Message); }
			}
		}

		private void Answer(HttpListenerRequest request, HttpListenerResponse response)
		{
			var path = request.Url.AbsolutePath.TrimEnd('/').ToLowerInvariant();
			var form = request.HttpMethod == "POST" ? HttpUtility.ParseQueryString(new StreamReader(request.InputStream).ReadToEnd()) : new NameValueCollection();
			switch (path)
			{
				case "/api/v1/authority":
					Write(response, 200, "application/json", "\"" + Authority + "\"");
					break;
				case "/publisher-sign-in":
					response.AppendHeader("Set-Cookie", "asm.is.svc.session=" + Guid.NewGuid().ToString("N") + "; path=/; HttpOnly");
					Write(response, 200, "text/html", "<html><body>Signed in to the publisher.</body></html>");
					break;
				case "/accounts/icelogon":
				case "/accounts/applogon":
					// Any non-empty email and password sign in; nothing is checked against an
					// account.
					if (request.HttpMethod == "POST" && !string.IsNullOrEmpty(form["Email"]) && !string.IsNullOrEmpty(form["Password"]))
					{
						var token = "bearer-" + Guid.NewGuid().ToString("N");
						response.AppendHeader("Set-Cookie", $"Bearer={token}; path=/; expires={DateTime.UtcNow.AddHours(1):R}");
						Write(response, 200, "text/html", $"<html><body><input type=\"hidden\" id=\"OrganizationId\" value=\"1\"/><input type=\"hidden\" id=\"OrganizationName\" value=\"Local Site\"/>" +
							$"<script>window.external.SetBearerCredentials('{token}');</script></body></html>");
					}
					else
						Write(response, 200, "text/html", "<html><body><form method=\"post\" action=\"\"><input id=\"Email\" name=\"Email\" type=\"email\"/>" +
							"<input id=\"Password\" name=\"Password\" type=\"password\"/><button type=\"submit\">Sign in</button></form></body></html>");
					break;
				case "/.well-known/openid-configuration":
					Write(response, 200, "application/json", $"{{\"issuer\":\"{Authority}\",\"authorization_endpoint\":\"{Authority}/connect/authorize\",\"token_endpoint\":\"{Authority}/connect/token\"," +
						$"\"userinfo_endpoint\":\"{Authority}/connect/userinfo\",\"end_session_endpoint\":\"{Authority}/account/logout\",\"jwks_uri\":\"{Authority}/.well-known/jwks\"," +
						"\"response_types_supported\":[\"code\"],\"subject_types_supported\":[\"public\"],\"id_token_signing_alg_values_supported\":[\"RS256\"]," +
						"\"grant_types_supported\":[\"authorization_code\",\"refresh_token\"],\"code_challenge_methods_supported\":[\"S256\"]}");
					break;
				case "/.well-known/jwks":
					var key = _signingKey.ExportParameters(false);
					Write(response, 200, "application/json", $"{{\"keys\":[{{\"kty\":\"RSA\",\"use\":\"sig\",\"alg\":\"RS256\",\"kid\":\"site\",\"n\":\"{Base64Url(key.Modulus)}\",\"e\":\"{Base64Url(key.Exponent)}\"}}]}}");
					break;
				case "/connect/authorize":
					// Signs the configured user in at once and returns to the client with a code.
					var code = Guid.NewGuid().ToString("N");
					_codes[code] = request.QueryString;
					// Neither redirect_uri nor client_id is checked against a registered client,
					// which OpenID Connect servers do before redirecting.
					response.Redirect($"{request.QueryString["redirect_uri"]}?code={code}&state={Uri.EscapeDataString(request.QueryString["state"] ?? "")}");
					response.Close();
					break;
				case "/connect/token":
					NameValueCollection authorize = null;
					var pkce = form["grant_type"] == "authorization_code" && _codes.TryRemove(form["code"] ?? "", out authorize)
						&& authorize["code_challenge"] == Base64Url(SHA256.Create().ComputeHash(Encoding.ASCII.GetBytes(form["code_verifier"] ?? "")));
					// A refresh token is accepted whenever it and client_id are non-empty, with no
					// check that this server issued it, unlike OAuth 2.0. An authorization code
					// works once, since TryRemove deletes it. It also works only with a verifier
					// whose SHA-256 hash, in base64url, equals the stored S256 challenge.
					if (pkce || form["grant_type"] == "refresh_token" && !string.IsNullOrEmpty(form["refresh_token"]) && !string.IsNullOrEmpty(form["client_id"]))
						Write(response, 200, "application/json", $"{{\"access_token\":\"access-{Guid.NewGuid():N}\",\"token_type\":\"Bearer\",\"expires_in\":3600,\"refresh_token\":\"refresh-{Guid.NewGuid():N}\"" +
							(pkce ? $",\"id_token\":\"{IdToken(authorize["client_id"], authorize["nonce"])}\"}}" : "}"));
					else
						Write(response, 400, "application/json", "{\"error\":\"invalid_grant\"}");
					break;
				case "/connect/userinfo":
					Write(response, 200, "application/json", UserClaims());
					break;
				case "/account/logout":
					Write(response, 200, "text/html", "<html><body>Signed out.</body></html>");
					break;
				default:
					Write(response, 404, "text/plain", "Not found");
					break;
			}
		}

		private string UserClaims() =>
			$"{{\"sub\":\"1\",\"http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress\":\"{UserEmail}\",\"http://ixvilin.com/AssembleClaimTypes/Organization/Domain\":\"{new Uri(BaseUrl).Authority}\"," +
			"\"http://ixvilin.com/AssembleClaimTypes/Organization/Name\":\"Local Site\",\"http://ixvilin.com/AssembleClaimTypes/Organization/Id\":\"1\"}";

		/// <summary>An RS256-signed identity token for the client, with the user's claims.</summary>
		private string IdToken(string clientId, string nonce)
		{
			var now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
			var payload = $"{{\"iss\":\"{Authority}\",\"aud\":\"{clientId}\",\"iat\":{now},\"nbf\":{now},\"exp\":{now + 3600},\"nonce\":\"{nonce}\"," + UserClaims().Substring(1);
			var unsigned = Base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"RS256\",\"kid\":\"site\",\"typ\":\"JWT\"}")) + "." + Base64Url(Encoding.UTF8.GetBytes(payload));
			return unsigned + "." + Base64Url(_signingKey.SignData(Encoding.ASCII.GetBytes(unsigned), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
		}

		private static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

		private static void Write(HttpListenerResponse response, int status, string contentType, string body)
		{
			var bytes = Encoding.UTF8.GetBytes(body);
			response.StatusCode = status;
			response.ContentType = contentType + "; charset=utf-8";
			response.ContentLength64 = bytes.Length;
			response.OutputStream.Write(bytes, 0, bytes.Length);
			response.Close();
		}

		public void Dispose() => _listener.Close();
	}
}

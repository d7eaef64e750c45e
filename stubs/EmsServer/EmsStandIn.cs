// 대체 구현(stand-in): Sentinel EMS 라이선스 서버를 대신합니다.
// 라이선스 서버의 대체 구현이므로 모든 요청을 401 Unauthorized로 거절하고,
// 요청의 Basic 자격 증명(pkId:KEY)에서 읽은 제품 키를 JSON 본문 {"error": "..."}에 적습니다.
// 사용법: dotnet run --project stubs/EmsServer -- http://127.0.0.1:5080/
using System;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace EmsServer
{
    /// <summary>
    /// 모든 요청을 거절하는 EMS 대체 서버
    /// </summary>
    public static class EmsStandIn
    {
        public const string DefaultPrefix = "http://127.0.0.1:5080/";

        /// <summary>
        /// 주어진 prefix에서 요청을 받기 시작하고 리스너를 반환합니다. Stop()으로 멈춥니다.
        /// </summary>
        public static HttpListener Start(string prefix)
        {
            HttpListener listener = new HttpListener();

            listener.Prefixes.Add(prefix);
            listener.Start();

            Task.Run(() => Serve(listener));

            return listener;
        }

        /// <summary>
        /// 리스너가 멈출 때까지 요청마다 거절 응답을 보냅니다.
        /// </summary>
        private static async Task Serve(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;

                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException)
                {
                    return;
                }

                string productKey = ProductKey(context.Request.Headers["Authorization"]);
                string message = productKey == null
                    ? "No product key was given."
                    : $"Product key {productKey} is not authorized.";

                byte[] body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { error = message }));

                context.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// Basic 자격 증명 pkId:KEY에서 제품 키를 읽습니다. 없으면 null을 반환합니다.
        /// </summary>
        private static string ProductKey(string authorization)
        {
            if (authorization == null || !authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                return null;

            byte[] decoded = new byte[authorization.Length];

            if (!Convert.TryFromBase64String(authorization.Substring(6).Trim(), decoded, out int length))
                return null;

            string credentials = Encoding.UTF8.GetString(decoded, 0, length);

            return credentials.StartsWith("pkId:") && credentials.Length > 5 ? credentials.Substring(5) : null;
        }

        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : DefaultPrefix;

            Start(prefix);

            Console.WriteLine(prefix);

            Thread.Sleep(Timeout.Infinite);
        }
    }
}

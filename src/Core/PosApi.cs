using System;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Text;

namespace ZenraLor.Loyalty.Core
{
    /// <summary>
    /// The loyalty service client. Paths are relative to {apiUrl}/api/pos/v1/. A 2xx reply is
    /// the result; anything else, and every transport failure, throws PosApiException. One
    /// instance is shared between timers, UI callbacks and background tasks.
    /// </summary>
    public sealed class PosApi
    {
        // Callers accept replies of up to 8,388,608 characters; in UTF-8 that is at most three
        // times as many bytes.
        private const int MaximumReplyBytes = 32 * 1024 * 1024;
        private readonly Uri root;
        private readonly HttpClient client;

        public PosApi(string apiUrl, string token, TimeSpan timeout)
        {
            root = new Uri(apiUrl.TrimEnd('/') + "/api/pos/v1/");
            // TLS 1.2 is added to the process-wide protocol set, as ConnectionClient does.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // Redirects and proxies are disabled, so requests and the token reach only apiUrl.
            client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false })
            { Timeout = timeout, MaxResponseContentBufferSize = MaximumReplyBytes };
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        /// <summary>Posts the JSON text and returns a 2xx reply verbatim.</summary>
        public string PostRaw(string path, string json)
        {
            return Send(path, json, out int _);
        }

        public Card Identify(string card)
        {
            return Typed(IdentifyPath(card), null, Json.Read<Card>);
        }

        public Card Identify(string card, string orderId, decimal orderSum)
        {
            return Typed(IdentifyPath(card) + "&order_id="
                + Uri.EscapeDataString(orderId) + "&order_sum=" + Money(orderSum), null, Json.Read<Card>);
        }

        /// <summary>
        /// The reply must carry both rules_engine and current_revision, null for a card outside
        /// the rules programme, so a reply that omits them is not taken for a legacy card.
        /// </summary>
        public Card IdentifyRules(string card)
        {
            return Typed(IdentifyPath(card), null, raw =>
            {
                Json.Read<PosProtocol>(raw);
                return Json.Read<Card>(raw);
            });
        }

        public PosProtocol Status(string setupProblem, string pluginVersion, LocalTelemetry localStatus)
        {
            return Typed("status", Json.Write(new StatusRequest { SetupProblem = setupProblem,
                PluginVersion = pluginVersion, LocalStatus = localStatus }), Json.Read<PosProtocol>);
        }

        public Operation Redeem(string orderId, string key, string card, decimal sum, decimal orderSum)
        {
            return Typed(OrderPath(orderId, "redeem"), Json.Write(RedeemBody(key, card, sum, orderSum)),
                Json.Read<Operation>);
        }

        /// <summary>Returns the order's rules state as the raw reply text.</summary>
        public string RuleOrderState(Guid order)
        {
            return Send("rules/orders/" + OrderId(order), null, out int _);
        }

        /// <summary>
        /// The server names the terminal and the frozen fingerprint of the quote; the reply must
        /// echo the order, quote and generation asked for.
        /// </summary>
        public ExecutionDispatch.Binding ExecutionBinding(Guid order, Guid quote, int generation)
        {
            return Typed("rules/orders/" + OrderId(order) + "/execution?quote_id=" + quote
                + "&generation=" + generation.ToString(CultureInfo.InvariantCulture), null, raw =>
            {
                var reply = Json.Read<ExecutionReply>(raw);
                if (reply.OrderId != OrderId(order) || !Guid.TryParse(reply.QuoteId, out Guid echoed)
                    || echoed != quote || reply.Generation != generation)
                {
                    throw new SerializationException("execution_binding_mismatch");
                }
                return new ExecutionDispatch.Binding(order, Guid.Parse(reply.TerminalId), quote, generation,
                    reply.Fingerprint);
            });
        }

        private static string IdentifyPath(string card)
        {
            return "cards/identify?card=" + Uri.EscapeDataString(card);
        }

        public static string OrderId(Guid id)
        {
            return id.ToString("N");
        }

        public static string OrderPath(string orderId, string action)
        {
            return "orders/" + orderId + "/" + action;
        }

        public static string Money(decimal value)
        {
            return value.ToString("0.00", CultureInfo.InvariantCulture);
        }

        public static decimal ParseMoney(string value)
        {
            return decimal.Parse(value, NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture);
        }

        public static AccrueItem Item(Guid productId, decimal quantity)
        {
            return new AccrueItem { ProductId = productId.ToString(),
                Amount = quantity.ToString("0.###", CultureInfo.InvariantCulture) };
        }

        public static RedeemRequest RedeemBody(string key, string card, decimal sum, decimal orderSum)
        {
            return new RedeemRequest { Key = key, Card = card, Amount = Money(sum), OrderSum = Money(orderSum) };
        }

        public static AccrueRequest AccrueBody(string key, string card, decimal paidSum, AccrueItem[] items)
        {
            return new AccrueRequest { Key = key, Card = card, PaidSum = Money(paidSum), Items = items };
        }

        /// <summary>Returns the bonus of a cancelled bonus payment, keyed by its transaction.</summary>
        public static RefundRequest LegacyBonusReturnBody(Guid transactionId, decimal sum)
        {
            return new RefundRequest { Key = "ret:" + transactionId.ToString("N"), RedeemReturn = Money(sum) };
        }

        /// <summary>Refunds the money of a past-order storno, keyed by the storno order.</summary>
        public static RefundRequest LegacyPastRefundBody(Guid stornoOrderId, decimal paid)
        {
            return new RefundRequest { Key = "past:" + OrderId(stornoOrderId), PaidRefund = Money(paid) };
        }

        /// <summary>
        /// A 2xx reply that cannot be read as T may still have changed state on the server, so it
        /// counts as an unknown outcome.
        /// </summary>
        private T Typed<T>(string path, string json, Func<string, T> read) where T : class
        {
            string body = Send(path, json, out int status);
            try
            {
                T value = read(body);
                if (value != null)
                {
                    return value;
                }
            }
            catch (Exception)
            {
            }
            throw new PosApiException(status, null, true, "invalid reply");
        }

        /// <summary>GET when json is null, otherwise POST of the JSON text.</summary>
        private string Send(string path, string json, out int status)
        {
            string body;
            try
            {
                var uri = new Uri(root, path);
                using (var content = json == null ? null : new StringContent(json, Encoding.UTF8, "application/json"))
                using (HttpResponseMessage response = (json == null ? client.GetAsync(uri)
                    : client.PostAsync(uri, content)).GetAwaiter().GetResult())
                {
                    status = (int)response.StatusCode;
                    body = Encoding.UTF8.GetString(response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult());
                }
            }
            catch (Exception error)
            {
                // No reply was read: the request may or may not have reached the server.
                throw new PosApiException(0, null, true, error is OperationCanceledException ? "timeout" : "no reply");
            }
            if (status >= 200 && status < 300)
            {
                return body;
            }
            string code = null;
            try
            {
                code = Json.Read<ErrorBody>(body)?.Detail;
            }
            catch (Exception)
            {
            }
            // 5xx, 408 and 429 leave the outcome open; any other status is a definite refusal.
            throw new PosApiException(status, code, status >= 500 || status == 408 || status == 429,
                code ?? "http " + status.ToString(CultureInfo.InvariantCulture));
        }

        [DataContract]
        private sealed class ExecutionReply
        {
            [DataMember(Name = "order_id", IsRequired = true)] public string OrderId;
            [DataMember(Name = "terminal_id", IsRequired = true)] public string TerminalId;
            [DataMember(Name = "quote_id", IsRequired = true)] public string QuoteId;
            [DataMember(Name = "generation", IsRequired = true)] public int Generation;
            [DataMember(Name = "frozen_fingerprint", IsRequired = true)] public string Fingerprint;
        }
    }

    /// <summary>
    /// A failed call to the loyalty service. Status is 0 when no reply was read; Code is the
    /// "detail" of an error reply, or null. IsUnknownOutcome tells that the server may have
    /// committed the request, so it must be retried rather than dropped.
    /// </summary>
    public sealed class PosApiException : Exception
    {
        public int Status { get; }
        public string Code { get; }
        public bool IsUnknownOutcome { get; }

        internal PosApiException(int status, string code, bool unknownOutcome, string message)
            : base(message)
        {
            Status = status;
            Code = code;
            IsUnknownOutcome = unknownOutcome;
        }
    }
}

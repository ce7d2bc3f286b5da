/*
 * Declares data contracts that map camelCase JSON keys onto properties for one transaction request
 * and several kinds of reply. Every DataMember here sets EmitDefaultValue to false, and every int
 * and bool member is nullable. On writing, a null member is therefore left out entirely. On
 * reading, an absent key shows up as null rather than a misleading zero or false. The reply types
 * derive from PaxHttpResponse, whose two properties are not data members and must be filled in
 * outside serialization. Status and DisplayData are element types used in the lists carried by
 * StatusResponse and TransactionResponse.
 */
using System.Collections.Generic;
using System.Net;
using System.Runtime.Serialization;

namespace Callevan.Pos.Bridge.Terminal.Pax
{
    /// <summary>
    /// A value and description pair that appears, within this file, only as the element type of
    /// TransactionResponse.DisplayData.
    /// </summary>
    [DataContract]
    internal class DisplayData
    {
        [DataMember(Name = "value", EmitDefaultValue = false)]
        public int? Value { get; set; }

        [DataMember(Name = "description", EmitDefaultValue = false)]
        public string Description { get; set; }
    }

    [DataContract]
    internal class HistoryReportResponse : PaxHttpResponse
    {
        [DataMember(Name = "transType", EmitDefaultValue = false)]
        public string TransType { get; set; }

        [DataMember(Name = "totalAmountTrans", EmitDefaultValue = false)]
        public int? TotalAmountTrans { get; set; }

        [DataMember(Name = "transApproved", EmitDefaultValue = false)]
        public bool? TransApproved { get; set; }

        /// <summary>
        /// The date and time stay as a raw string; no parsing happens here.
        /// </summary>
        [DataMember(Name = "transDateTime", EmitDefaultValue = false)]
        public string TransDateTime { get; set; }

        [DataMember(Name = "cardPan", EmitDefaultValue = false)]
        public string CardPan { get; set; }

        [DataMember(Name = "retrievalReferenceNumber", EmitDefaultValue = false)]
        public string RetrievalReferenceNumber { get; set; }

        [DataMember(Name = "receiptNumber", EmitDefaultValue = false)]
        public int? ReceiptNumber { get; set; }
    }

    [DataContract]
    internal class PairResponse : PaxHttpResponse
    {
        [DataMember(Name = "serialNumber", EmitDefaultValue = false)]
        public string SerialNumber { get; set; }

        /// <summary>
        /// Null when the reply has no authToken key, because the property is a reference type left
        /// unset.
        /// </summary>
        [DataMember(Name = "authToken", EmitDefaultValue = false)]
        public string AuthToken { get; set; }
    }

    [DataContract]
    internal class PaxHttpResponse
    {
        /// <summary>
        /// Not a data member, so after deserialization it holds the enum value 0 until other code
        /// assigns it. Every reply type here inherits it.
        /// </summary>
        public HttpStatusCode StatusCode { get; set; }
        /// <summary>
        /// Also skipped by the serializer, so the raw body is only present if other code stores it
        /// after reading the response.
        /// </summary>
        public string ResponseBody { get; set; }
    }

    [DataContract]
    internal class ReportsResponse : PaxHttpResponse
    {
        [DataMember(Name = "reportType", EmitDefaultValue = false)]
        public string ReportType { get; set; }

        /// <summary>
        /// Nullable, so an absent key reads as null, which stays distinct from a reported false.
        /// </summary>
        [DataMember(Name = "reportResponse", EmitDefaultValue = false)]
        public bool? ReportResponse { get; set; }

        /// <summary>
        /// Counts and amounts come in matching pairs per kind: saleCount with saleAmount,
        /// refundCount with refundAmount, and so on for completion, cashback and gratuity. Each is
        /// null when its key is absent, not 0.
        /// </summary>
        [DataMember(Name = "saleCount", EmitDefaultValue = false)]
        public int? SaleCount { get; set; }

        [DataMember(Name = "refundCount", EmitDefaultValue = false)]
        public int? RefundCount { get; set; }

        [DataMember(Name = "completionCount", EmitDefaultValue = false)]
        public int? CompletionCount { get; set; }

        [DataMember(Name = "cashbackCount", EmitDefaultValue = false)]
        public int? CashbackCount { get; set; }

        [DataMember(Name = "gratuityCount", EmitDefaultValue = false)]
        public int? GratuityCount { get; set; }

        [DataMember(Name = "saleAmount", EmitDefaultValue = false)]
        public int? SaleAmount { get; set; }

        [DataMember(Name = "refundAmount", EmitDefaultValue = false)]
        public int? RefundAmount { get; set; }

        [DataMember(Name = "completionAmount", EmitDefaultValue = false)]
        public int? CompletionAmount { get; set; }

        [DataMember(Name = "cashbackAmount", EmitDefaultValue = false)]
        public int? CashbackAmount { get; set; }

        [DataMember(Name = "gratuityAmount", EmitDefaultValue = false)]
        public int? GratuityAmount { get; set; }
    }

    [DataContract]
    internal class Status
    {
        [DataMember(Name = "statusValue", EmitDefaultValue = false)]
        public int? Value { get; set; }

        [DataMember(Name = "statusDescription", EmitDefaultValue = false)]
        public string Description { get; set; }
    }

    [DataContract]
    internal class StatusResponse : PaxHttpResponse
    {
        /// <summary>
        /// The key is Statuses with a capital S, unlike the camelCase keys around it. Keys are
        /// matched by exact spelling, so this casing must stay as it is.
        /// </summary>
        [DataMember(Name = "Statuses", EmitDefaultValue = false)]
        public List<Status> Statuses { get; set; }
    }

    [DataContract]
    internal class TransactionRequest
    {
        [DataMember(Name = "transType", EmitDefaultValue = false)]
        public string TransType { get; set; }

        /// <summary>
        /// Null leaves amountTrans out of the JSON entirely, but 0 is still written because the
        /// default of int? is null, not 0. For example, AmountGratuity = null omits amountGratuity,
        /// while AmountGratuity = 0 sends amountGratuity as 0.
        /// </summary>
        [DataMember(Name = "amountTrans", EmitDefaultValue = false)]
        public int? AmountTrans { get; set; }

        [DataMember(Name = "amountGratuity", EmitDefaultValue = false)]
        public int? AmountGratuity { get; set; }

        [DataMember(Name = "amountCashback", EmitDefaultValue = false)]
        public int? AmountCashback { get; set; }

        [DataMember(Name = "reference", EmitDefaultValue = false)]
        public string Reference { get; set; }

        /// <summary>
        /// TransactionResponse has the same uti key, so the value in a reply can be compared with
        /// the one sent.
        /// </summary>
        [DataMember(Name = "uti", EmitDefaultValue = false)]
        public string Uti { get; set; }

        /// <summary>
        /// Set to en_GB for objects created with new, so the key is sent unless it is changed.
        /// Setting it to null drops the language key from the JSON.
        /// </summary>
        [DataMember(Name = "language", EmitDefaultValue = false)]
        public string Language { get; set; } = "en_GB";
    }

    [DataContract]
    internal class TransactionResponse : PaxHttpResponse
    {
        [DataMember(Name = "transType", EmitDefaultValue = false)]
        public string TransType { get; set; }

        /// <summary>
        /// TransApproved and TransCancelled are separate nullable flags. A null in either means the
        /// key was absent, which differs from false.
        /// </summary>
        [DataMember(Name = "transApproved", EmitDefaultValue = false)]
        public bool? TransApproved { get; set; }

        [DataMember(Name = "transCancelled", EmitDefaultValue = false)]
        public bool? TransCancelled { get; set; }

        /// <summary>
        /// ErrorCode and ErrorText are strings and are null when their keys are absent.
        /// </summary>
        [DataMember(Name = "errorCode", EmitDefaultValue = false)]
        public string ErrorCode { get; set; }

        [DataMember(Name = "errorText", EmitDefaultValue = false)]
        public string ErrorText { get; set; }

        [DataMember(Name = "uti", EmitDefaultValue = false)]
        public string Uti { get; set; }

        [DataMember(Name = "amountTrans", EmitDefaultValue = false)]
        public int? AmountTrans { get; set; }

        [DataMember(Name = "amountGratuity", EmitDefaultValue = false)]
        public int? AmountGratuity { get; set; }

        [DataMember(Name = "amountCashback", EmitDefaultValue = false)]
        public int? AmountCashback { get; set; }

        [DataMember(Name = "cvmSigRequired", EmitDefaultValue = false)]
        public bool? CvmSigRequired { get; set; }

        [DataMember(Name = "cvmPinVerified", EmitDefaultValue = false)]
        public bool? CvmPinVerified { get; set; }

        [DataMember(Name = "transCurrencyCode", EmitDefaultValue = false)]
        public string TransCurrencyCode { get; set; }

        [DataMember(Name = "terminalId", EmitDefaultValue = false)]
        public string TerminalId { get; set; }

        [DataMember(Name = "merchantId", EmitDefaultValue = false)]
        public string MerchantId { get; set; }

        [DataMember(Name = "softwareVersion", EmitDefaultValue = false)]
        public string SoftwareVersion { get; set; }

        [DataMember(Name = "receiptNumber", EmitDefaultValue = false)]
        public int? ReceiptNumber { get; set; }

        [DataMember(Name = "retrievalReferenceNumber", EmitDefaultValue = false)]
        public string RetrievalReferenceNumber { get; set; }

        [DataMember(Name = "paymentId", EmitDefaultValue = false)]
        public string PaymentId { get; set; }

        [DataMember(Name = "shortPaymentId", EmitDefaultValue = false)]
        public string ShortPaymentId { get; set; }

        [DataMember(Name = "responseCode", EmitDefaultValue = false)]
        public string ResponseCode { get; set; }

        [DataMember(Name = "stan", EmitDefaultValue = false)]
        public string Stan { get; set; }

        [DataMember(Name = "authorisationCode", EmitDefaultValue = false)]
        public string AuthorisationCode { get; set; }

        [DataMember(Name = "merchantTokenId", EmitDefaultValue = false)]
        public string MerchantTokenId { get; set; }

        [DataMember(Name = "cardPan", EmitDefaultValue = false)]
        public string CardPan { get; set; }

        [DataMember(Name = "cardExpiryDate", EmitDefaultValue = false)]
        public string CardExpiryDate { get; set; }

        [DataMember(Name = "cardStartDate", EmitDefaultValue = false)]
        public string CardStartDate { get; set; }

        [DataMember(Name = "cardScheme", EmitDefaultValue = false)]
        public string CardScheme { get; set; }

        [DataMember(Name = "cardPanSequenceNumber", EmitDefaultValue = false)]
        public string CardPanSequenceNumber { get; set; }

        [DataMember(Name = "cardType", EmitDefaultValue = false)]
        public string CardType { get; set; }

        [DataMember(Name = "emvAid", EmitDefaultValue = false)]
        public string EmvAid { get; set; }

        [DataMember(Name = "emvTsi", EmitDefaultValue = false)]
        public string EmvTsi { get; set; }

        [DataMember(Name = "emvTvr", EmitDefaultValue = false)]
        public string EmvTvr { get; set; }

        [DataMember(Name = "emvCardholderName", EmitDefaultValue = false)]
        public string EmvCardholderName { get; set; }

        [DataMember(Name = "emvCryptogram", EmitDefaultValue = false)]
        public string EmvCryptogram { get; set; }

        [DataMember(Name = "emvCryptogramType", EmitDefaultValue = false)]
        public string EmvCryptogramType { get; set; }

        /// <summary>
        /// These lists are null, not empty, when the reply has no such key, so they need a null
        /// check before being enumerated.
        /// </summary>
        [DataMember(Name = "Statuses", EmitDefaultValue = false)]
        public List<Status> Statuses { get; set; }

        [DataMember(Name = "DisplayData", EmitDefaultValue = false)]
        public List<DisplayData> DisplayData { get; set; }
    }
}

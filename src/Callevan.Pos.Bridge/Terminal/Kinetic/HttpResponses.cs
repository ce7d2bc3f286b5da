/*
 * Declares data contracts that map snake_case and dotted JSON keys onto C# properties, used both
 * for requests sent out and for replies read back. Only members marked DataMember take part in
 * serialization, and each Name gives the exact key. Renaming a property is therefore harmless, but
 * changing a Name breaks the mapping. No member sets EmitDefaultValue or IsRequired, so every
 * member is written even when it is false, zero or null. A key missing from incoming JSON simply
 * leaves its property at the type default. Sale and close messages carry a Guid uuid, and
 * transaction replies nest all their detail under one resultDetail object.
 */
using System;
using System.Runtime.Serialization;

namespace Callevan.Pos.Bridge.Terminal.Kinetic
{
    [DataContract]
    internal class CancelResponse
    {
        /// <summary>
        /// A reply without this key deserializes as false, the same as an explicit failure, so
        /// callers cannot tell the two cases apart from this property alone.
        /// </summary>
        [DataMember(Name = "success")]
        public bool Success { get; set; }
    }

    [DataContract]
    internal class CloseRequest
    {
        /// <summary>
        /// Nothing suppresses defaults, so a request built without setting Uuid still sends uuid as
        /// Guid.Empty rather than leaving the key out.
        /// </summary>
        [DataMember(Name = "uuid")]
        public Guid Uuid { get; set; }
    }

    [DataContract]
    internal class CloseResponse
    {
        [DataMember(Name = "success")]
        public bool Success { get; set; }

        /// <summary>
        /// Non-nullable, so a reply that omits uuid leaves Guid.Empty here instead of null; compare
        /// with FollowUpTxnUuid in ResultDetail, which can be null.
        /// </summary>
        [DataMember(Name = "uuid")]
        public Guid Uuid { get; set; }
    }

    [DataContract]
    internal class DeviceSettings
    {
        /// <summary>
        /// Dotted names are single literal keys, not nested paths: this member reads a top-level
        /// key spelled device.name, not a name field inside a device object.
        /// </summary>
        [DataMember(Name = "device.name")]
        public string DeviceName { get; set; }

        [DataMember(Name = "merchant.currency_code")]
        public string CurrencyCode { get; set; }

        [DataMember(Name = "merchant.merchantid")]
        public string MerchantId { get; set; }

        [DataMember(Name = "merchant.terminalid")]
        public string TerminalId { get; set; }
    }

    [DataContract]
    internal class DiscoveryResponse
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "address")]
        public string Address { get; set; }

        /// <summary>
        /// Nested object under the battery key. If that key is absent the property stays null, so
        /// Percentage and IsCharging can only be read after a null check.
        /// </summary>
        [DataMember(Name = "battery")]
        public BatteryDetail Battery { get; set; }

        [DataContract]
        internal class BatteryDetail
        {
            /// <summary>
            /// Read as a plain int with no range check, so a value outside 0 to 100 passes through
            /// unchanged.
            /// </summary>
            [DataMember(Name = "percentage")]
            public int Percentage { get; set; }

            [DataMember(Name = "charging")]
            public bool IsCharging { get; set; }
        }
    }

    [DataContract]
    internal class InfoResponse
    {
        /// <summary>
        /// Unlike DiscoveryResponse, this reply carries battery state as two flat keys rather than
        /// a nested object, so the same facts arrive in different shapes depending on which reply
        /// is read.
        /// </summary>
        [DataMember(Name = "battery_charging")]
        public bool IsBatteryCharging { get; set; }

        [DataMember(Name = "battery_percentage")]
        public int BatteryPercentage { get; set; }

        /// <summary>
        /// A missing busy key and an explicit false both read as false here, so an absent key is
        /// treated as not busy.
        /// </summary>
        [DataMember(Name = "busy")]
        public bool IsBusy { get; set; }

        [DataMember(Name = "connection_mode")]
        public string ConnectionMode { get; set; }

        [DataMember(Name = "device")]
        public string DeviceName { get; set; }

        [DataMember(Name = "portable")]
        public bool IsPortable { get; set; }

        [DataMember(Name = "printer")]
        public bool HasPrinter { get; set; }

        [DataMember(Name = "serial")]
        public string Serial { get; set; }

        [DataMember(Name = "update_ready")]
        public bool IsUpdateReady { get; set; }

        [DataMember(Name = "version")]
        public string Version { get; set; }
    }

    /// <summary>
    /// Has no members, so serializing it produces an empty JSON object with no keys.
    /// </summary>
    [DataContract]
    internal class NullRequest
    {
    }

    [DataContract]
    internal class PingResponse
    {
        [DataMember(Name = "ping")]
        public bool Ping { get; set; }
    }

    [DataContract]
    internal class SaleRequest
    {
        /// <summary>
        /// Written as a JSON integer. Because defaults are not suppressed, an Amount of 0 is still
        /// sent as amount 0 rather than omitted.
        /// </summary>
        [DataMember(Name = "amount")]
        public int Amount { get; set; }

        /// <summary>
        /// SaleResponse carries the same uuid key, so a reply can be compared with the request that
        /// produced it.
        /// </summary>
        [DataMember(Name = "uuid")]
        public Guid Uuid { get; set; }
    }

    [DataContract]
    internal class SaleResponse
    {
        [DataMember(Name = "description")]
        public string Description { get; set; }

        /// <summary>
        /// Status is kept as free text next to the Success flag; neither value is derived from the
        /// other here.
        /// </summary>
        [DataMember(Name = "status")]
        public string Status { get; set; }

        [DataMember(Name = "success")]
        public bool Success { get; set; }

        [DataMember(Name = "uuid")]
        public Guid Uuid { get; set; }
    }

    [DataContract]
    internal class SettingsRequest
    {
        /// <summary>
        /// All three flags are always sent. A request meant to change one setting therefore also
        /// sends false for the other two unless they are set as well.
        /// </summary>
        [DataMember(Name = "merchant.return_to_idle")]
        public bool ReturnToIdle { get; set; }

        [DataMember(Name = "merchant.force_return_to_idle")]
        public bool ForceReturnToIdle { get; set; }

        [DataMember(Name = "terminal.printer")]
        public bool PrintReceiptsOnTerminal { get; set; }
    }

    [DataContract]
    internal class SettingsResponse
    {
        /// <summary>
        /// Null when the reply has no error key.
        /// </summary>
        [DataMember(Name = "error")]
        public string Error { get; set; }

        /// <summary>
        /// Each request key has a matching key here with an .updated suffix. False covers both a
        /// setting that was not changed and a key missing from the reply.
        /// </summary>
        [DataMember(Name = "merchant.return_to_idle.updated")]
        public bool ReturnToIdleUpdated { get; set; }

        [DataMember(Name = "merchant.force_return_to_idle.updated")]
        public bool ForceReturnToIdleUpdated { get; set; }

        [DataMember(Name = "terminal.printer.updated")]
        public bool PrintReceiptsOnTerminalUpdated { get; set; }
    }

    [DataContract]
    internal class TransactionResponse
    {
        /// <summary>
        /// The whole detail object sits under one key. If that key is absent, Detail is null and
        /// none of the nested fields are available.
        /// </summary>
        [DataMember(Name = "resultDetail")]
        public ResultDetail Detail { get; set; }

        [DataMember(Name = "description")]
        public string Description { get; set; }

        [DataMember(Name = "status")]
        public string Status { get; set; }

        [DataMember(Name = "success")]
        public bool Success { get; set; }

        /// <summary>
        /// Holds the same string as Detail's DataMember name. It is static and has no DataMember,
        /// so it is never itself serialized.
        /// </summary>
        public static string ResultDetailName = "resultDetail";

        /// <summary>
        /// Mixes bools, ints, strings and one nullable Guid. The non-nullable members read as false
        /// or 0 when their key is missing, so only FollowUpTxnUuid can show absence directly.
        /// </summary>
        [DataContract]
        internal class ResultDetail
        {
            [DataMember(Name = "account_number")]
            public string AccountNumber { get; set; }

            [DataMember(Name = "acquirer_response")]
            public string AcquirerResponse { get; set; }

            [DataMember(Name = "additional_data")]
            public string AdditionalData { get; set; }

            [DataMember(Name = "address_result")]
            public string AddressResult { get; set; }

            /// <summary>
            /// The property spelling differs from the key authorizing_entity; only the Name string
            /// governs the JSON.
            /// </summary>
            [DataMember(Name = "authorizing_entity")]
            public string AuthorisingEntity { get; set; }

            [DataMember(Name = "auxiliary_data")]
            public string AuxiliaryData { get; set; }

            [DataMember(Name = "balance_code")]
            public string BalanceCode { get; set; }

            /// <summary>
            /// BaseAmount stays a string while TotalAmount further down is an int, so the two
            /// cannot be compared without converting BaseAmount first.
            /// </summary>
            [DataMember(Name = "base_amount")]
            public string BaseAmount { get; set; }

            [DataMember(Name = "batch_total")]
            public string BatchTotal { get; set; }

            [DataMember(Name = "card_address")]
            public string CardAddress { get; set; }

            [DataMember(Name = "card_expiry")]
            public string CardExpiry { get; set; }

            [DataMember(Name = "card_network")]
            public string CardNetwork { get; set; }

            [DataMember(Name = "card_presented")]
            public bool CardPresented { get; set; }

            [DataMember(Name = "card_type")]
            public string CardType { get; set; }

            [DataMember(Name = "card_zip")]
            public string CardZip { get; set; }

            /// <summary>
            /// CompletedAt and CreatedAt are plain ints with no conversion applied here, so any
            /// date or time meaning must be applied by whoever reads them.
            /// </summary>
            [DataMember(Name = "completed_at")]
            public int CompletedAt { get; set; }

            [DataMember(Name = "confirmation_code")]
            public string ConfirmationCode { get; set; }

            [DataMember(Name = "created_at")]
            public int CreatedAt { get; set; }

            [DataMember(Name = "currency_symbol")]
            public string CurrencySymbol { get; set; }

            /// <summary>
            /// Customer receipt text arrives as one string; the merchant copy is kept separately in
            /// MerchantReceipt.
            /// </summary>
            [DataMember(Name = "customer_receipt")]
            public string CustomerReceipt { get; set; }

            [DataMember(Name = "cvv_result")]
            public string CvvResult { get; set; }

            [DataMember(Name = "data_source")]
            public string DataSource { get; set; }

            [DataMember(Name = "declined_by_card")]
            public bool DeclinedByCard { get; set; }

            [DataMember(Name = "donation_mode")]
            public bool DonationMode { get; set; }

            /// <summary>
            /// The EMV fields are kept as strings exactly as received; nothing in this class
            /// decodes them.
            /// </summary>
            [DataMember(Name = "emv_app_cryptogram")]
            public string EmvAppCryptogram { get; set; }

            [DataMember(Name = "emv_app_expiration_date")]
            public string EmvAppExpirationDate { get; set; }

            [DataMember(Name = "emv_app_txn_counter")]
            public string EmvAppTxnCounter { get; set; }

            [DataMember(Name = "emv_authorized_amount")]
            public string EmvAuthorisedAmount { get; set; }

            [DataMember(Name = "emv_cardholder_verification_results")]
            public string EmvCvmResults { get; set; }

            [DataMember(Name = "emv_country_code")]
            public string EmvCountryCode { get; set; }

            [DataMember(Name = "emv_cryptogram_info_data")]
            public string EmvCryptogramInfoData { get; set; }

            [DataMember(Name = "emv_icc_appid")]
            public string EmvIccApplicationId { get; set; }

            [DataMember(Name = "emv_interchange_profile")]
            public string EmvInterchangeProfile { get; set; }

            [DataMember(Name = "emv_issuer_app_data")]
            public string EmvIssuerApplicationData { get; set; }

            [DataMember(Name = "emv_pan_seq_num")]
            public string EmvPanSequenceNumber { get; set; }

            [DataMember(Name = "emv_responded")]
            public bool EmvResponded { get; set; }

            [DataMember(Name = "emv_terminal_capabilities")]
            public string EmvTerminalCapabilities { get; set; }

            [DataMember(Name = "emv_terminal_type")]
            public string EmvTerminalType { get; set; }

            [DataMember(Name = "emv_terminal_verification_results")]
            public string EmvTvr { get; set; }

            [DataMember(Name = "emv_track2_equivalent")]
            public string EmvTrack2Equivalent { get; set; }

            [DataMember(Name = "emv_txn_currency_code")]
            public string EmvTxnCurrencyCode { get; set; }

            [DataMember(Name = "emv_txn_date")]
            public string EmvTxnDate { get; set; }

            [DataMember(Name = "emv_txn_sequence_counter")]
            public string EmvTxnSequenceCounter { get; set; }

            [DataMember(Name = "emv_txn_status_info")]
            public string EmvTxnStatusInfo { get; set; }

            [DataMember(Name = "emv_txn_type")]
            public string EmvTxnType { get; set; }

            /// <summary>
            /// The only nullable member in this class. An absent or null followup_txn_uuid leaves
            /// null here, unlike the Guid uuid fields elsewhere, which fall back to Guid.Empty.
            /// </summary>
            [DataMember(Name = "followup_txn_uuid")]
            public Guid? FollowUpTxnUuid { get; set; }

            [DataMember(Name = "is_api")]
            public bool IsApi { get; set; }

            [DataMember(Name = "is_closed")]
            public bool IsClosed { get; set; }

            [DataMember(Name = "is_commercial_card")]
            public bool IsCommercialCard { get; set; }

            /// <summary>
            /// IsCompleted and IsPending are separate flags read independently. A reply missing
            /// both keys yields false for both, which is indistinguishable from an explicit pair of
            /// false values.
            /// </summary>
            [DataMember(Name = "is_completed")]
            public bool IsCompleted { get; set; }

            [DataMember(Name = "is_contactless")]
            public bool IsContactless { get; set; }

            [DataMember(Name = "is_fallback")]
            public bool IsFallback { get; set; }

            [DataMember(Name = "is_offline")]
            public bool IsOffline { get; set; }

            [DataMember(Name = "is_pending")]
            public bool IsPending { get; set; }

            [DataMember(Name = "is_sca")]
            public bool IsSca { get; set; }

            [DataMember(Name = "is_sent_to_cloud")]
            public bool IsSentToCloud { get; set; }

            [DataMember(Name = "is_sent_to_host")]
            public bool IsSentToHost { get; set; }

            [DataMember(Name = "is_sent_to_partner")]
            public bool IsSentToPartner { get; set; }

            [DataMember(Name = "is_voided")]
            public bool IsVoided { get; set; }

            [DataMember(Name = "merchant_receipt")]
            public string MerchantReceipt { get; set; }

            [DataMember(Name = "message_number")]
            public string MessageNumber { get; set; }

            [DataMember(Name = "message_type")]
            public string MessageType { get; set; }

            [DataMember(Name = "network_type")]
            public string NetworkType { get; set; }

            [DataMember(Name = "online_attempted")]
            public bool OnlineAttempted { get; set; }

            [DataMember(Name = "reason")]
            public string Reason { get; set; }

            [DataMember(Name = "response_code")]
            public string ResponseCode { get; set; }

            [DataMember(Name = "response_text")]
            public string ResponseText { get; set; }

            [DataMember(Name = "result")]
            public string Result { get; set; }

            [DataMember(Name = "scheme")]
            public string Scheme { get; set; }

            [DataMember(Name = "session_number")]
            public string SessionNumber { get; set; }

            /// <summary>
            /// Kept as a string rather than a bool, so its value is passed through as text.
            /// </summary>
            [DataMember(Name = "signature_required")]
            public string SignatureRequired { get; set; }

            [DataMember(Name = "terminal_id")]
            public string TerminalId { get; set; }

            [DataMember(Name = "timing_end")]
            public int TimingEnd { get; set; }

            [DataMember(Name = "timing_logging")]
            public bool TimingLogging { get; set; }

            [DataMember(Name = "timing_start")]
            public int TimingStart { get; set; }

            [DataMember(Name = "total_amount")]
            public int TotalAmount { get; set; }

            [DataMember(Name = "transaction_type")]
            public string TransactionType { get; set; }

            [DataMember(Name = "verified_by_odcvm")]
            public bool VerifiedByOdcvm { get; set; }

            [DataMember(Name = "verified_by_pin")]
            public bool VerifiedByPin { get; set; }

            [DataMember(Name = "was_force_requested")]
            public bool WasForceRequested { get; set; }

            /// <summary>
            /// The JSON key is zip_code_result. The property name differs from it, so a search for
            /// the key has to go by the DataMember Name.
            /// </summary>
            [DataMember(Name = "zip_code_result")]
            public string PostcodeResult { get; set; }
        }
    }
}

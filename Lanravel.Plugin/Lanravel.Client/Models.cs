/*
 * Data shapes for the bonus exchange and for the plugin settings. LanravelConfig supplies hosts
 * and credentials to the client, and RegisterRequest/RegisterResponse exchange key material for an
 * API key and store id. Calculation, pre-authorization and refund share one order body and one
 * response. ConfirmationBody repeats the ExternalId and totals of that body without the items.
 */
using System;
using System.Collections.Generic;

namespace Lanravel.Client.Models
{
    /// <summary>
    /// Настройки плагина LANRAVEL (хранятся в lanravel_config.xml)
    /// </summary>
    public class LanravelConfig
    {
        public bool PluginEnabled { get; set; }
        public string ApiKey { get; set; }
        public string StoreId { get; set; }
        /// <summary>
        /// A Guid here, while RegisterRequest takes the group id as a string, so a caller must
        /// convert it before calling Register.
        /// </summary>
        public Guid TerminalGroupId { get; set; }
        public string ProcessingHost { get; set; }
        public string RegistrationHost { get; set; }
        public string KeyId { get; set; }
        public string SecretKey { get; set; }
    }

    public class RegisterRequest
    {
        public string TerminalGroupId { get; set; }
        public string KeyId { get; set; }
        public string SecretKey { get; set; }
    }

    public class RegisterResponse
    {
        public string ApiKey { get; set; }
        public string StoreId { get; set; }
    }

    public class OwnerInfo
    {
        /// <summary>
        /// Nullable, so a response without an id deserializes to null rather than 0.
        /// </summary>
        public int? ClientId { get; set; }
        public string Name { get; set; }
    }

    public class IsClientResponse
    {
        public OwnerInfo OwnerInfo { get; set; }
    }

    public class CardInfo
    {
        public int QrNumber { get; set; }
    }

    public class Discount
    {
        public string Type { get; set; }
        public decimal Value { get; set; }
        public decimal Amount { get; set; }
    }

    public class OrderItem
    {
        public int Index { get; set; }
        public string Name { get; set; }
        public string Measure { get; set; }
        public string Barcode { get; set; }
        public decimal Price { get; set; }
        public decimal Quantity { get; set; }
        public decimal Amount { get; set; }
        /// <summary>
        /// Bonus and OldPrice can stay unset (null) instead of defaulting to 0; the same type is
        /// reused for items in requests and responses.
        /// </summary>
        public decimal? Bonus { get; set; }
        public decimal? OldPrice { get; set; }
        public Discount Discount { get; set; }
    }

    public class PreAuthorizationBody
    {
        public Guid ExternalId { get; set; }
        public DateTime Timestamp { get; set; }
        public List<OrderItem> Items { get; set; }
        public CardInfo CardInfo { get; set; }
        public decimal Total { get; set; }
        /// <summary>
        /// Optional in the request, whereas the response's DiscountTotal and BonusTotal are plain
        /// decimals that read 0 when absent.
        /// </summary>
        public decimal? DiscountTotal { get; set; }
        public decimal? BonusTotal { get; set; }
    }

    public class PreAuthorizationResponse
    {
        public decimal Total { get; set; }
        public decimal BonusTotal { get; set; }
        public decimal DiscountTotal { get; set; }
        public decimal BonusSum { get; set; }
        public List<OrderItem> Items { get; set; }
    }

    public class ConfirmationBody
    {
        public Guid ExternalId { get; set; }
        public decimal Total { get; set; }
        public decimal BonusTotal { get; set; }
        public decimal DiscountTotal { get; set; }
    }

    public class ConfirmationResponse
    {
        public string Status { get; set; }
        public decimal Accrued { get; set; }
        public string Error { get; set; }
    }

    public enum ModifierSchemaType
    {
        Product,
        Modifier,
    }

    public enum OrderPaymentType
    {
        Bonus,
        Discount,
    }
}

using Newtonsoft.Json;

namespace MelleLia
{
    // All of these classes are provided as serializable for easy creation and submission to JSON servers (with built-in C# or third-party tools), rather meaning
    // to provide abstract access or longevity. It's a bit rigid at the moment, but does its job.

    /// <summary>
    /// Provides information for a PaymentRequest (bankcard) transaction. This object is meant to be sent through the <see cref="PaymentRequest.StartTransaction" /> method.
    /// </summary>
    public class TransactionRequest
    {
        /// <summary>
        /// The device that the MelleLia will use for this transaction.
        /// </summary>
        [JsonProperty("devicekey")]
        public string DeviceKey { get; set; }

        /// <summary>
        /// The command to execute.
        /// </summary>
        [JsonProperty("command")]
        public string Command { get; set; }

        /// <summary>
        /// The amount of money the payment will be for.
        /// </summary>
        [JsonProperty("amount")]
        public string Amount { get; set; }

        /// <summary>
        /// Used with Debit Card transactions to determine whether the debit transaction is allowed when the MelleLia service is unable to authorize within the specified Timeout.
        /// <para>Using Full Blockout in your integration?</para>
        /// <para>With Full Blockout configured, debit transactions are not supported. If block_offline is not submitted, 
        /// it is equivalent to false. If block_offline is specified as true, then the MelleLia attempts to process the transaction as an EBT Cash transaction.</para>
        /// </summary>
        [JsonProperty("block_offline")]
        public bool BlockOffline { get; set; }

        /// <summary>
        /// Provides more granular amount detail
        /// </summary>
        [JsonProperty("amount_detail")]
        public AmountDetail AmountDetail { get; set; }

        /// <summary>
        /// An alphanumeric value to identify the cardholder's purchase order (PO) number
        /// </summary>
        [JsonProperty("ponum")]
        public string PoNum { get; set; }

        /// <summary>
        /// An alphanumeric value for the transaction invoice number.
        /// </summary>
        [JsonProperty("invoice")]
        public string Invoice { get; set; }

        /// <summary>
        /// An alphanumeric value for the transaction order number.
        /// </summary>
        [JsonProperty("orderid")]
        public string OrderID { get; set; }

        /// <summary>
        /// An alphanumeric, full descriptor for the item being purchased or to be displayed on the device the cardholder uses to sign for the purchase.
        /// </summary>
        [JsonProperty("description")]
        public string Description { get; set; }

        /// <summary>
        /// An alphanumeric comment field that can be sent along with the PaymentRequest.
        /// </summary>
        [JsonProperty("comments")]
        public string Comments { get; set; }

        /// <summary>
        /// The restaurant table number.
        /// </summary>
        [JsonProperty("table")]
        public string RestaurantTable { get; set; }

        /// <summary>
        /// The clerk identifier for the PaymentRequest.
        /// </summary>
        [JsonProperty("clerk")]
        public string Clerk { get; set; }

        /// <summary>
        /// The Billing Address object for the Payment (used for AVS)
        /// </summary>
        [JsonProperty("billing_address")]
        public Address BillingAddress { get; set; }

        /// <summary>
        /// The Shipping Address object for the Payment
        /// </summary>
        [JsonProperty("shipping_address")]
        public Address ShippingAddress { get; set; }

        /// <summary>
        /// An alphanumeric value for the cardholder's e-mail.
        /// </summary>
        [JsonProperty("email")]
        public string CustomerEmail { get; set; }

        /// <summary>
        /// An alphanumeric value to identify the customer record.
        /// </summary>
        [JsonProperty("customerid")]
        public string CustomerID { get; set; }

        /// <summary>
        /// An alphanumeric value to identify the customer IP address, typically used with e-commerce applications.
        /// </summary>
        [JsonProperty("clientip")]
        public string ClientIP { get; set; }

        /// <summary>
        /// An alphanumeric value that references a geographic location.
        /// </summary>
        [JsonProperty("geolocation")]
        public string GeoLocation { get; set; }

        /// <summary>
        /// Provides specific cart line item detail for the Supplier and Restaurant Level II qualifications.
        /// </summary>
        [JsonProperty("lineitems")]
        public LineItem[] LineItems { get; set; }

        /// <summary>
        /// Set to True to allow for manual key entry instead of swipe/tap.
        /// </summary>
        [JsonProperty("manual_key")]
        public bool ManualKey { get; set; }

        /// <summary>
        /// Set to True to prompt the device to request a tip, if the device supports it.
        /// </summary>
        [JsonProperty("prompt_tip")]
        public bool PromptTip { get; set; }

        /// <summary>
        /// Set to True to prompt the device to request a cash back, if the device supports it.
        /// </summary>
        [JsonProperty("prompt_cashback")]
        public bool PromptCashBack { get; set; }

        /// <summary>
        /// Set to True to prompt the device to capture an electronic signature, if the device supports it.
        /// </summary>
        [JsonProperty("prompt_signature")]
        public bool PromptSignature { get; set; }
        
        /// <summary>
        /// Used with the Ingenico eDynamo in keyed entry mode to barcode scan a Shopping Card or Gift Card.
        /// 
        /// <para>The eDynamo has a built-in Barcode scanner. To perform the scan, include the custom_flow parameter in the Payment Request and set it to "BARCODE_SCAN" 
        /// - the device will then prompt the cardholder to scan their Shopping Card or Gift Card. Set the Started and Expired Read Time-outs in 
        /// the Control Panel MelleLia > IM Devices > select a device > Services > eDynamo tab. See Configure Devices > Device Services > eDynamo in the 
        /// Control Panel Users Guide DOC1239, for details.
        ///
        /// Restrictions
        /// <list type="bullet">
        /// <item><description>The eDynamo device must have firmware version 6.01.00 or later.</description></item>
        /// <item><description>The eDynamo device must be configured with the keypad disabled as documented in the Control Panel Users Guide DOC1239. With keypad disabled, 
        /// the device is set to Enter key=true; Barcode Scan=true; and Dynamag=false.</description></item>
        /// <item><description>This flow is not supported with Elavon Shopping Card processing and the eDynamo device must be connected to a host computer in OPOS mode.</description></item>
        /// <item><description>Manual_Key requests are converted to US KEY EXT.</description></item></list></para>
        /// </summary>
        [JsonProperty("custom_flow")]
        public string CustomFlow { get; set; }

        /// <summary>
        /// Set to True to save the transaction
        /// </summary>
        [JsonProperty("save_card")]
        public bool SaveCard { get; set; }

        /// <summary>
        /// The amount of time before the request will automatically timeout. For most applications, leave this empty and the server and device will choose the optimal setting. This must be at least 2 seconds shorter than the MelleLia timeout value.
        /// </summary>
        [JsonProperty("timeout")]
        public int Timeout { get; set; } = 298;
    }

    /// <summary>
    /// Billing and shipping address object
    /// </summary>
    public class Address
    {
        [JsonProperty("firstname")]
        public string FirstName { get; set; }
        [JsonProperty("lastname")]
        public string LastName { get; set; }
        [JsonProperty("company")]
        public string Company { get; set; }
        [JsonProperty("street")]
        public string Street { get; set; }
        [JsonProperty("street2")]
        public string Street2 { get; set; }
        [JsonProperty("city")]
        public string City { get; set; }
        [JsonProperty("state")]
        public string State { get; set; }
        [JsonProperty("postalcode")]
        public string PostalCode { get; set; }
        [JsonProperty("country")]
        public string Country { get; set; }
        [JsonProperty("phone")]
        public string Phone { get; set; }
        [JsonProperty("fax")]
        public string Fax { get; set; }
    }

    /// <summary>
    /// Sets more granular information about the payment being sought
    /// </summary>
    public class AmountDetail
    {
        /// <summary>
        /// Used by payment processors to qualify the Purchase and Corporate cards for Level II interchange rates, the tax is recorded on the batch for taxable items.
        /// </summary>
        [JsonProperty("tax")]
        public string Tax { get; set; }
        /// <summary>
        /// Amounts here are strings, so any format or decimal rules are left to the server and this
        /// class does no validation.
        /// </summary>
        [JsonProperty("nontaxable")]
        public string NonTaxable { get; set; }
        [JsonProperty("cash")]
        public string Cash { get; set; }

        /// <summary>
        /// Used by payment processors to qualify the Purchase and Corporate cards for Level II interchange rates, the tip amount is added to the grand total on the batch.
        /// </summary>
        [JsonProperty("tip")]
        public string Tip { get; set; }

        [JsonProperty("discount")]
        public string Discount { get; set; }
        [JsonProperty("shipping")]
        public string Shipping { get; set; }
        [JsonProperty("duty")]
        public string Duty { get; set; }

        /// <summary>
        /// Whether or not to allow a partial auth. This must match what's enabled on the account ("Accept partial auth?" under "Global Transaction Settings" in the Merchant Operation Options.") or the server will return an error.
        /// </summary>
        [JsonProperty("enable_partialauth")]
        public bool EnablePartialAuth { get; set; }
    }

    /// <summary>
    /// All of the details of a single line item.
    /// </summary>
    public class LineItem
    {
        [JsonProperty("sku")]
        public string SKU { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        /// <summary>
        /// Cost and quantity are strings and are never checked for numbers here; the server
        /// interprets them.
        /// </summary>
        [JsonProperty("cost")]
        public string Cost { get; set; }
        
        [JsonProperty("qty")]
        public string Quantity { get; set; }
    }
}

using Newtonsoft.Json;
using System;

namespace MelleLia
{
    /// <summary>
    /// Contains the data returned from a PaymentRequest response.
    /// </summary>
    public class TransactionResult
    {
        /// <summary>
        /// A unique identifier for this particular transaction, assigned by the server.
        /// </summary>
        [JsonProperty("key")]
        public string TransactionKey { get; set; }

        /// <summary>
        /// The reference ID number associated with the transaction.
        /// </summary>
        [JsonProperty("refnum")]
        public string RefNum { get; set; }

        /// <summary>
        /// True if the transaction was a duplicate transaction, False if it was the original transaction.
        /// </summary>
        [JsonProperty("is_duplicate")]
        public string IsDuplicate { get; set; }

        /// <summary>
        /// A separate code alongside Result; this class does not interpret either value.
        /// </summary>
        [JsonProperty("result_code")]
        public string ResultCode { get; set; }

        /// <summary>
        /// The result status for the transacion. Anything with the "APPROVED" prefix is a valid response, but may or may not imply total success depending on the nature of the payment and the currency available on the card.
        /// </summary>
        [JsonProperty("result")]
        public string Result { get; set; }

        /// <summary>
        /// The total amount of the transaction that was authorized as a dollar amount and two decimal places.
        /// </summary>
        [JsonProperty("auth_amount")]
        public string AuthAmount { get; set; }
        
        /// <summary>
        /// The unique processor authorization code for the transaction.
        /// </summary>
        [JsonProperty("authcode")]
        public string AuthCode { get; set; }

        /// <summary>
        /// If the transaction resulted in a declined payment, this may contain details on the errors.
        /// </summary>
        [JsonProperty("error")]
        public string Error { get; set; }

        /// <summary>
        /// If an error occurred on the transaction, this code is returned with a description.
        /// </summary>
        [JsonProperty("error_code")]
        public string ErrorCode { get; set; }

        /// <summary>
        /// A unique processor reference number for the transaction, independent of TransactionKey (and if applicable, AuthCode).
        /// </summary>
        [JsonProperty("proc_refnum")]
        public string ProcRefNum { get; set; }
        /// <summary>
        /// Null when the response has no "avs" object, so callers check for null before reading it.
        /// </summary>
        [JsonProperty("avs")]
        public AvsResult AVS { get; set; }
        /// <summary>
        /// Null when the response has no "cvc" object.
        /// </summary>
        [JsonProperty("cvc")]
        public CvcResult CVC { get; set; }
        /// <summary>
        /// Null when no card data is returned. For a timeout, PaymentRequest passes no
        /// TransactionResult at all.
        /// </summary>
        [JsonProperty("creditcard")]
        public CreditCard CreditCard { get; set; }
    }
    
    /// <summary>
    /// Address verification outcome, a code plus its text, both taken from the response as they
    /// arrive.
    /// </summary>
    public class AvsResult
    {
        [JsonProperty("result_code")]
        public string ResultCode { get; set; }
        [JsonProperty("result")]
        public string Result { get; set; }
    }

    /// <summary>
    /// Card verification code outcome, with the same shape as AvsResult.
    /// </summary>
    public class CvcResult
    {
        [JsonProperty("result_code")]
        public string ResultCode { get; set; }
        [JsonProperty("result")]
        public string Result { get; set; }
    }

    /// <summary>
    /// Detailed information about the receiving credit card.
    /// </summary>
    public class CreditCard
    {
        /// <summary>
        /// The card type (MasterCard, Visa, etc.)
        /// </summary>
        [JsonProperty("type")]
        public string Type { get; set; }

        /// <summary>
        /// The truncated card number (i.e. ****0123)
        /// </summary>
        [JsonProperty("number")]
        public string Number { get; set; }

        /// <summary>
        /// The name of the card holder.
        /// </summary>
        [JsonProperty("cardholder")]
        public string CardHolder { get; set; }

        /// <summary>
        /// The card entry mode (swipe, keyed, tapped, etc.)
        /// </summary>
        [JsonProperty("entrymode")]
        public string EntryMode { get; set; }

        /// <summary>
        /// Blank or NotProvided for all cards other than DEBIT type cards. Returned when process code detail records are found to match and indicates the category of the DEBIT card account used for the transaction. Possible values are: Credit / Check / Savings / Business
        /// </summary>
        [JsonProperty("category_code")]
        public string CategoryCode { get; set; }

        /// <summary>
        /// The street (normally house number) on file for this card, if AVS verification was required.
        /// </summary>
        [JsonProperty("avs_street")]
        public string AvsStreet { get; set; }

        /// <summary>
        /// The postal code on file for this card, if AVS verification was required.
        /// </summary>
        [JsonProperty("avs_postalcode")]
        public string AvsPostalCode { get; set; }

        /// <summary>
        /// A provided verification value, typically used with debit transactions.
        /// </summary>
        [JsonProperty("verification")]
        public string Verification { get; set; }

        /// <summary>
        /// The unique signature for this transaction, if required.
        /// </summary>
        [JsonProperty("signature")]
        public string Signature { get; set; }
        
        /// <summary>
        /// Remote methods only: The unique token for this card number (and optionally, expiration date), if the flag to store/save the card was set on the PaymentRequest.
        /// </summary>
        [JsonProperty("token")]
        public string Token { get; set; }
    }
}

namespace MinoTec.util.HttpResponsesClasses
{
    using Newtonsoft.Json;

    /// <summary>
    /// The balance.
    /// </summary>
    public class Balance
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Balance"/> class.
        /// </summary>
        /// <param name="value">
        /// The value.
        /// </param>
        /// <param name="currency">
        /// The currency.
        /// </param>
        /// <param name="symbol">
        /// The symbol.
        /// </param>
        [JsonConstructor]
        public Balance(string value, string currency, string symbol)
        {
            this.Value = value;
            this.Currency = currency;
            this.Symbol = symbol;
        }

        /// <summary>
        /// Gets the value.
        /// </summary>
        public string Value { get; }

        /// <summary>
        /// Gets the currency.
        /// </summary>
        public string Currency { get; }

        /// <summary>
        /// Gets the symbol.
        /// </summary>
        public string Symbol { get; }
    }
}

/*
 * Holds the data for a cost estimate document: customer and quote header fields, estimator rows,
 * per-lot tier quotes and cost totals. It only stores values, so none of the totals are derived or
 * cross-checked here. The defaults are status "Borrador", USD currency, a lot quantity of 1, and
 * an issue date of today with validity 15 days later.
 */
using System;
using System.Collections.Generic;

namespace GarsaLor
{
    internal sealed class CostEstimatePdfDocument
    {
        /// <summary>
        /// One quoted price per lot size. UnitPrice and FinalTotal are set independently, so
        /// keeping them consistent is up to whoever fills them.
        /// </summary>
        public sealed class CostEstimateTierQuote
        {
            public int LotQuantity { get; set; }
            public double UnitPrice { get; set; }
            public double FinalTotal { get; set; }
        }

        public string DocumentName { get; set; } = "";
        public string SourceConfig { get; set; } = "";
        public string Currency { get; set; } = "USD";
        public string Customer { get; set; } = "";
        public string CustomerTaxId { get; set; } = "";
        public string CustomerContactName { get; set; } = "";
        public string CustomerEmail { get; set; } = "";
        public string CustomerPhone { get; set; } = "";
        public string CustomerAddress { get; set; } = "";
        public string QuoteNumber { get; set; } = "";
        public string Project { get; set; } = "";
        public string Revision { get; set; } = "";
        public string Status { get; set; } = "Borrador";
        /// <summary>
        /// IssueDate and ValidUntil each read DateTime.Today at construction, while ExportedAt
        /// keeps the time of day.
        /// </summary>
        public DateTime IssueDate { get; set; } = DateTime.Today;
        public DateTime ValidUntil { get; set; } = DateTime.Today.AddDays(15);
        public DateTime ExportedAt { get; set; } = DateTime.Now;
        public string Notes { get; set; } = "";
        public string Terms { get; set; } = "";
        public string DeliveryLeadTime { get; set; } = "";
        public string PaymentTerms { get; set; } = "";
        public int LotQuantity { get; set; } = 1;
        /// <summary>
        /// Both lists start empty rather than null, so callers can add items directly.
        /// </summary>
        public List<CostEstimatorRow> Rows { get; set; } = new List<CostEstimatorRow>();
        public List<CostEstimateTierQuote> TierQuotes { get; set; } = new List<CostEstimateTierQuote>();
        public double MaterialTotal { get; set; }
        public double ProcessTotal { get; set; }
        public double SetupTotal { get; set; }
        public double IndirectTotal { get; set; }
        public double MarkupTotal { get; set; }
        public double Subtotal { get; set; }
        /// <summary>
        /// Discount and tax are each stored as both a percent and an amount, and neither value is
        /// computed from the other here.
        /// </summary>
        public double DiscountPercent { get; set; }
        public double DiscountAmount { get; set; }
        public double NetBeforeTax { get; set; }
        public double TaxPercent { get; set; }
        public double TaxAmount { get; set; }
        public double FinalTotal { get; set; }
    }
}

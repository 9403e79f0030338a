/*
 * Plain data classes describing an order view, its timing values and its offers, shaped for JSON
 * serialization with Newtonsoft.Json. No attributes rename any member, so by default each
 * underscore-prefixed property name is used verbatim as a JSON key. Most fields are strings, even
 * ones that look numeric or boolean, while the nine amount and tax values are decimal.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Brarovo.Front.Api.MOPLoyaltyPlugin
{
    /// <summary>
    /// Every property is settable and starts unset except Cashless, so a new View serializes most
    /// values as null unless the serializer settings ignore nulls.
    /// </summary>
    public class View
    {
        public string _taxMode { get; set; }
		public decimal _BPTotalAmount { get; set; }
		public decimal _BPGrossAmount { get; set; }
		public decimal _BPTotalTax { get; set; }
		public decimal _BDTotalAmount { get; set; }
		public decimal _BDGrossAmount { get; set; }
		public decimal _BDTotalTax { get; set; }
        public decimal _totalAmount { get; set; }
		public decimal _grossAmount { get; set; }
		public decimal _totalTax { get; set; }
		/// <summary>
		/// From here on the totals are strings, unlike the decimal amounts above, so their
		/// formatting and rounding are whatever the filling code writes.
		/// </summary>
		public string _totalDue { get; set; }
		public string _nativeTotalDue { get; set; }
		public string _totalDueRoundAdj { get; set; }
		public string _orderTotalRoundAdj { get; set; }
		public string _discountAftRound { get; set; }
		public string _discountRoundAdj { get; set; }
		public string _orderTotalRoundEnabled { get; set; }
		public string _MobileOrderStatus { get; set; }
		public string _paymentType { get; set; }
		public string _orbOrderDisplayNumber { get; set; }
		public string _totalDueCurrency { get; set; }
		public string _kind { get; set; }
		public string _transactionKind { get; set; }
		public string _trxSubKind { get; set; }
		public string _type { get; set; }
		public string _saleStatus { get; set; }
		public string _trackSaleStatus { get; set; }
		public string _tenderStatus { get; set; }
        public string _tenderAction { get; set; }
		public string _prodStatus { get; set; }
		public string _networkStatus { get; set; }
		public string _forceKVSDisplay { get; set; }
		public string _orderKey { get; set; }
		public string _orderId { get; set; }
		public string _uniqueId { get; set; }
		public string _productionMonitor { get; set; }
		public string _expoMonitor { get; set; }
		public string _orderSrc { get; set; }
		public string _EcpOrderId { get; set; }
		public string _disabChoices { get; set; }
		public string _FVM { get; set; }
		public string _TBD { get; set; }
		public string _foeStatus { get; set; }
		public string _foeSelected { get; set; }
		public string _ManagerID { get; set; }
		public string _fpReceiptNumber { get; set; }
		public string _fpFiscalReceiptNumber { get; set; }
		public string _major { get; set; }
		public string _minor { get; set; }
		public string _productionSide { get; set; }
		public string _tandem { get; set; }
		public string _pod { get; set; }
		public string _remPod { get; set; }
		public string _operatorId { get; set; }
		public string _operatorName { get; set; }
		public string _saleDate { get; set; }
		public string _saleTime { get; set; }
		public string _endOfSaleDt { get; set; }
		public string _endOfSaleTm { get; set; }
		public string _businessDay { get; set; }
		public string _tenderPOS { get; set; }
		public string _dayOfWeek { get; set; }
		public string _isInsertedOrder { get; set; }
		public string _tableServiceArea { get; set; }
		public string _byPass { get; set; }
		public string _tableServiceZoneId { get; set; }
		public string _tableServiceId { get; set; }
		public string _isMOT { get; set; }
		public string _orderDayPart { get; set; }
		public string _isCYTAllowed { get; set; }
		public string _isPromoOrder { get; set; }
		public string _automaticVoidedOrder { get; set; }
		public string _ccmAutoBundling { get; set; }
		public string _tableServiceMode { get; set; }
		public string _selectedItem { get; set; }
		public string _isSideSale { get; set; }
		public string _homeDeliveryOrderId { get; set; }
		public string _seqNo { get; set; }
		public string _StoreId { get; set; }

		/// <summary>
		/// Typed as object, so any value is accepted and serialized as it is; when deserialized,
		/// JSON objects and arrays become Json.NET token objects rather than typed classes.
		/// </summary>
		public object taxItem { get; set; }

		public Customer Customer { get; set; }
        public List<ItemView> ItemView { get; set; }
		public ItemTenderView ItemTenderView { get; set; }
		public ViewTimes ViewTimes { get; set; }
		public Reduction Reduction { get; set; }
		public FiscalInformation Fiscal_Information { get; set; }
		public List<Offer> Offers { get; set; }
		/// <summary>
		/// Also typed as object, with the same untyped serialization behaviour as taxItem.
		/// </summary>
		public object Promotions { get; set; }
		/// <summary>
		/// The only property with an initializer: a new View starts with Cashless set to the text
		/// enabled, so it is present even when null values are ignored.
		/// </summary>
		public string Cashless { get; set; } = "enabled";
    }

	/// <summary>
	/// All timing values, including the offset, are kept as strings, and nothing here parses or
	/// checks their format.
	/// </summary>
	public class ViewTimes
	{
		public string _offset { get; set; }
		public string _orderTime { get; set; }
		public string _totalTime { get; set; }
		public string _storeTime { get; set; }
		public string _payTime { get; set; }
		public string _closeDrawerTime { get; set; }
	}

	/// <summary>
	/// Every field, even flags such as _applied and _override, is a string, so whatever encoding
	/// the producer uses for true and false passes through unchanged.
	/// </summary>
	public class Offer
	{
		public string _offerId { get; set; }
		public string _customerId { get; set; }
		public string _customerType { get; set; }
		public string _offerType { get; set; }
		public string _undoOnBft { get; set; }
		public string _override { get; set; }
		public string _applied { get; set; }
		public string _offerBarcodeType { get; set; }
		public string _promotionId { get; set; }
		public string _name { get; set; }
		public string _LongDescription { get; set; }
		public string _ShortDescription { get; set; }
		public string _reward { get; set; }
	}
}

/*
 * Nested types of the checkout window that hold screen state outside the controls. A held sale
 * captures everything needed to restore a parked cart, and a touch line keeps references to its
 * own row controls. A product tile joins a catalogue item with the current cart quantity and
 * derives its label, price and quantity text from one resolved unit.
 */
using Microsoft.Win32;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Partners;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Application.Settings;

namespace SELVOBEX.POS.Desktop;
public partial class PosWindow
{
	private sealed record DisplaySize(double NameSize, double RowScale);
	private sealed record HeldSaleState(CartRow[] Lines, PartnerListItem? Customer, string Notes, int Points, int InvoiceType, DateTime? SupplyDate, bool Export, bool Takeaway, string DiningLabel, SalesEmployeeOption? Employee, Guid? Warehouse, Guid? QuoteId, decimal Total, string InternalMemo, EarlierSaleChoice? EarlierSale);
	/// <summary>
	/// The controls are set once at construction; only Inline and Busy change afterwards.
	/// </summary>
	private sealed class TouchLineLayout(Grid header, WrapPanel editors, TextBlock name, TextBlock total, FrameworkElement delete)
	{
		public Grid Header { get; } = header;
		public WrapPanel Editors { get; } = editors;
		public TextBlock Name { get; } = name;
		public TextBlock Total { get; } = total;
		public FrameworkElement Delete { get; } = delete;
		public bool Inline { get; set; }
		public bool Busy { get; set; }
	}
	private sealed record ProductTile(ProductListItem Product, decimal Quantity, bool SameUnit = true)
	{
		/// <summary>
		/// Unit lookup order is MatchedUnitId, then DefaultSaleUnitId, then BaseUnitId; an inactive
		/// or absent match yields null, and Price then falls back to Product.SalePrice.
		/// </summary>
		private ProductUnitView? Selected => Product.UnitChoices.FirstOrDefault(x => x.IsActive && x.UnitId == (Product.MatchedUnitId ?? Product.DefaultSaleUnitId ?? Product.BaseUnitId));
		public string Name
		{
			get
			{
				var item = ItemNamePresentation.Display(Product.NameAr, Product.NameEn);
				var selected = Selected;
				// The unit suffix appears only with two or more unit choices, e.g. selected "Box"
				// gives the name plus " [Box]".
				return item + (selected is not null && Product.UnitChoices.Count > 1 ? " [" + UiLanguage.Name(selected.Name, selected.NameEn) + "]" : "");
			}
		}
		public decimal Price => Selected?.SalePrice ?? Product.SalePrice;
		/// <summary>
		/// When the cart holds the item in a different unit, a check mark replaces the number;
		/// scale products show three decimals, e.g. 1.5 as "1.500".
		/// </summary>
		public string QuantityLabel => SameUnit ? Quantity.ToString(Product.IsScaleProduct ? "0.000" : "0.00") : "✓";
		public string Offer => UiLanguage.Name(Product.OfferName ?? "", Product.OfferNameEn);
		public bool InCart => Quantity > 0;
	}
	private sealed record EarlierSaleChoice(DateOnly Date, string Reason);
}

/*
 * Builds the back-office window entirely in code: a sidebar of grouped navigation buttons, a
 * header bar, and three pages stacked in one grid cell, where the products and partners pages
 * start collapsed so only the dashboard shows. Each dashboard figure sits in a StackPanel inside a
 * Border, and TileBorder and AddTileDrill rely on that nesting to attach click and key
 * drill-downs. Account cards use a template with drag handlers, and they open explanations through
 * FigureDrawers when that is allowed. DashboardPrefs stores each user's hidden dashboard keys as
 * sorted JSON and uses version markers so that new defaults apply only once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;

namespace SELVOBEX.POS.Desktop
{
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Adds an item to ProductToolsButton's context menu, so this must run after
		/// InitializeComponent has created that menu. When the warehouse dialog closes, the product
		/// list reloads, and any warehouse filter change restarts paging at page 1.
		/// </summary>
		private void InstallWarehouseTools()
		{
			var click = new MenuItem { Header = UiLanguage.T("المستودعات والتحويل المخزني", "Warehouses and stock transfers"), Tag = "products.view" };
			click.Click += async (_, _) =>
			{
				new WarehouseWindow { Owner = this }.ShowDialog();
				await LoadProductsAsync();
			};
			ProductToolsButton.ContextMenu.Items.Add(click);
			ProductFiltersBar.Children.Add(_catalogWarehouse);
			_catalogWarehouse.Changed = async () =>
			{
				_catalogPage = 1;
				await LoadProductsAsync();
			};
		}

		/// <summary>
		/// The Tile helper reuses a card that is passed in, so the profit and pending-adjustment
		/// cards keep their hand cursor and click handler.
		/// </summary>
		public void InitializeComponent()
		{
			Button CommandButton(string text, RoutedEventHandler click, string? name = null, string? tag = null)
			{
				var button = new Button { Content = text, Margin = new Thickness(2) };
				// Side entries carry the Name that OrganizeNavigation places them by, and page
				// buttons the Tag that Navigate routes by.
				if (name is not null) { button.Name = name; button.Style = (Style)FindResource("SideButton"); }
				if (tag is not null) button.Tag = tag;
				button.Click += click;
				return button;
			}

			static Expander Group(string header, params UIElement[] items)
			{
				var panel = new StackPanel();
				foreach (UIElement item in items)
				{
					panel.Children.Add(item);
				}
				return new Expander { Header = header, IsExpanded = true, Content = panel };
			}

			// A dashboard tile: the Tag is its block key, and the icon and caption sit in a
			// StackPanel, the shape the tile faces in MainWindow.HomeActions are rebuilt from.
			Button QuickButton(string key, string icon, string ar, string en, RoutedEventHandler click)
			{
				var button = new Button { Name = key.Replace("quick.", "Quick") + "Button", Tag = key, Uid = key, Style = (Style)FindResource("QuickAction"),
					Content = new StackPanel { Children = { new VisualIcon { Kind = icon }, new TextBlock { Text = UiLanguage.T(ar, en) } } } };
				// The block's default rule from the dashboard table gates the tile.
				UiAccess.SetPermission(button, DashboardBlocks().First(b => b.Name == key).Permission);
				button.Click += click;
				return button;
			}

			static TextBlock Label(string ar, string en) => new TextBlock { Text = UiLanguage.T(ar, en) };

			static TextBlock Figure() => new TextBlock { FontSize = 18, FontWeight = FontWeights.Bold };

			// The key is the dashboard block name the customize dialog hides and shows by.
			static Border Tile(TextBlock label, TextBlock value, Border? card = null, string? key = null)
			{
				card ??= new Border();
				card.Tag = key;
				card.Padding = new Thickness(8);
				card.Margin = new Thickness(4);
				card.Child = new StackPanel { Children = { label, value } };
				return card;
			}

			// Sidebar
			SideColumn = new ColumnDefinition { Width = new GridLength(250) };
			CompanyText = new TextBlock { FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap };
			CurrentUserText = new TextBlock();
			LicenseStateText = new TextBlock { TextWrapping = TextWrapping.Wrap };

			SalesGroup = Group(UiLanguage.T("المبيعات", "Sales"));
			ProductsNav = CommandButton(UiLanguage.T("الأصناف", "Products"), Navigation_Click, "ProductsNav", "products");
			CategoriesNav = CommandButton(UiLanguage.T("التصنيفات", "Categories"), OpenCatalog_Click, "CategoriesNav");
			SalesHistoryNav = CommandButton(UiLanguage.T("سجل المبيعات", "Sales history"), OpenSalesHistory_Click, "SalesHistoryNav");
			PurchasesNav = CommandButton(UiLanguage.T("المشتريات", "Purchases"), OpenPurchases_Click, "PurchasesNav");
			CustomersNav = CommandButton(UiLanguage.T("العملاء", "Customers"), Navigation_Click, "CustomersNav", "customers");
			SuppliersNav = CommandButton(UiLanguage.T("الموردون", "Suppliers"), Navigation_Click, "SuppliersNav", "suppliers");
			StoreGroup = Group(UiLanguage.T("المتجر", "Store"), ProductsNav, CategoriesNav, SalesHistoryNav, PurchasesNav, CustomersNav, SuppliersNav);
			FinanceNav = CommandButton(UiLanguage.T("المالية", "Finance"), OpenFinance_Click, "FinanceNav");
			ShiftsNav = CommandButton(UiLanguage.T("الورديات", "Shifts"), OpenShifts_Click, "ShiftsNav");
			ReportsNav = CommandButton(UiLanguage.T("التقارير", "Reports"), OpenReports_Click, "ReportsNav");
			FiscalMonitorNav = CommandButton(UiLanguage.T("مراقبة الفوترة", "Fiscal monitor"), OpenFiscalMonitor_Click, "FiscalMonitorNav");
			MoneyGroup = Group(UiLanguage.T("المال", "Money"), FinanceNav, ShiftsNav, ReportsNav, FiscalMonitorNav);
			ReportsGroup = Group(UiLanguage.T("التقارير", "Reports"));
			UsersNav = CommandButton(UiLanguage.T("المستخدمون", "Users"), OpenUsers_Click, "UsersNav");
			SettingsNav = CommandButton(UiLanguage.T("الإعدادات", "Settings"), OpenSettings_Click, "SettingsNav");
			SupportNav = CommandButton(UiLanguage.T("الدعم", "Support"), OpenSupport_Click, "SupportNav");
			SystemGroup = Group(UiLanguage.T("النظام", "System"), UsersNav, SettingsNav, SupportNav);
			SelvobexAppsNav = CommandButton(UiLanguage.T("التطبيقات", "Apps"), OpenSelvobexApps_Click, "SelvobexAppsNav");
			LanguageNav = CommandButton(UiLanguage.T("English", "العربية"), Language_Click, "LanguageNav");
			ServicesGroup = Group(UiLanguage.T("الخدمات", "Services"), SelvobexAppsNav, LanguageNav);

			NavigationScroll = new ScrollViewer
			{
				VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
				Content = new StackPanel
				{
					Children =
					{
						CommandButton(UiLanguage.T("نقطة البيع", "Point of sale"), OpenPos_Click, "PosNav"),
						CommandButton(UiLanguage.T("الرئيسية", "Home"), Navigation_Click, "HomeNav", "dashboard"),
						SalesGroup,
						StoreGroup,
						MoneyGroup,
						ReportsGroup,
						SystemGroup,
						ServicesGroup,
					},
				},
			};

			TouchModeCheck = new CheckBox { Content = UiLanguage.T("وضع اللمس", "Touch mode"), Margin = new Thickness(2) };
			TouchModeCheck.Checked += TouchMode_Changed;
			TouchModeCheck.Unchecked += TouchMode_Changed;

			var sidebarTop = new StackPanel { Margin = new Thickness(8), Children = { CompanyText, CurrentUserText, LicenseStateText } };
			var sidebarBottom = new StackPanel
			{
				Margin = new Thickness(8),
				Children =
				{
					TouchModeCheck,
					CommandButton(UiLanguage.T("المظهر الشخصي", "Personal appearance"), OpenPersonalAppearance_Click),
					CommandButton(UiLanguage.T("تسجيل الخروج", "Log out"), Logout_Click),
				},
			};
			var sidebarDock = new DockPanel();
			DockPanel.SetDock(sidebarTop, Dock.Top);
			DockPanel.SetDock(sidebarBottom, Dock.Bottom);
			sidebarDock.Children.Add(sidebarTop);
			sidebarDock.Children.Add(sidebarBottom);
			sidebarDock.Children.Add(NavigationScroll);
			Sidebar = new Border { Child = sidebarDock };

			// Header
			MenuToggleButton = CommandButton("☰", ToggleMenu_Click);
			HeaderClockHost = new ContentControl { Margin = new Thickness(4) };
			ReminderBellHost = new ContentControl { Margin = new Thickness(4) };
			TrialStatusButton = CommandButton(string.Empty, TrialActivation_Click);
			FiscalBellButton = new Button { Margin = new Thickness(2) };
			VersionText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4) };
			PageTitle = new TextBlock { FontSize = 20, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0) };
			MainHeaderBar = new DockPanel { LastChildFill = true, Margin = new Thickness(4) };
			DockPanel.SetDock(MenuToggleButton, Dock.Left);
			DockPanel.SetDock(HeaderClockHost, Dock.Right);
			DockPanel.SetDock(ReminderBellHost, Dock.Right);
			DockPanel.SetDock(TrialStatusButton, Dock.Right);
			DockPanel.SetDock(FiscalBellButton, Dock.Right);
			DockPanel.SetDock(VersionText, Dock.Right);
			MainHeaderBar.Children.Add(MenuToggleButton);
			MainHeaderBar.Children.Add(HeaderClockHost);
			MainHeaderBar.Children.Add(ReminderBellHost);
			MainHeaderBar.Children.Add(TrialStatusButton);
			MainHeaderBar.Children.Add(FiscalBellButton);
			MainHeaderBar.Children.Add(VersionText);
			MainHeaderBar.Children.Add(PageTitle);

			// Dashboard
			CustomizeDashboardButton = CommandButton(UiLanguage.T("تخصيص الواجهة", "Customize dashboard"), CustomizeDashboard_Click);
			CustomizeDashboardButton.HorizontalAlignment = HorizontalAlignment.Right;
			QuickActionsTitle = new TextBlock { Text = UiLanguage.T("إجراءات سريعة", "Quick actions"), FontWeight = FontWeights.SemiBold, Margin = new Thickness(4) };
			HomeCompanyName = new TextBlock { FontSize = 20, FontWeight = FontWeights.Bold };
			HomeCompanyDetails = new TextBlock { TextWrapping = TextWrapping.Wrap };
			HomeCompanyHeader = new StackPanel { Margin = new Thickness(4), Children = { HomeCompanyName, HomeCompanyDetails } };
			QuickActionsGrid = new UniformGrid
			{
				Columns = 5,
				Children =
				{
					QuickButton("quick.sales", "cart", "نقطة البيع", "Point of sale", OpenPos_Click),
					QuickButton("quick.purchases", "receipt", "المشتريات", "Purchases", OpenPurchases_Click),
					QuickButton("quick.finance", "money", "المالية", "Finance", OpenFinance_Click),
					QuickButton("quick.products", "box", "الأصناف", "Products", async (_, _) => await NavigateAsync("products")),
					QuickButton("quick.shifts", "clock", "الورديات", "Shifts", OpenShifts_Click),
					QuickButton("quick.reports", "chart", "التقارير", "Reports", OpenReports_Click),
					QuickButton("quick.settings", "settings", "الإعدادات", "Settings", OpenSettings_Click),
					QuickButton("quick.receipt", "receipt", "سند قبض", "Receipt voucher", OpenVoucherReceipt_Click),
					QuickButton("quick.payment", "money", "سند صرف", "Payment voucher", OpenVoucherPayment_Click),
					QuickButton("quick.expense", "money", "مصروف", "Expense", OpenVoucherExpense_Click),
				},
			};
			QuickActionsSurface = new Border { Padding = new Thickness(8), Child = QuickActionsGrid };

			TodaySalesText = Figure();
			TodayReturnsLabel = Label("المرتجعات", "Returns");
			TodayReturnsText = Figure();
			SalesInvoiceCountLabel = Label("عدد فواتير البيع", "Sales invoices");
			InvoiceCountText = Figure();
			TodayCashText = Figure();
			TodayCardText = Figure();
			TodayTransferLabel = Label("التحويل", "Transfer");
			TodayTransferText = Figure();
			TodayPurchasesText = Figure();
			PurchaseInvoiceCountLabel = Label("عدد فواتير الشراء", "Purchase invoices");
			PurchaseInvoiceCountText = Figure();
			OpenPurchaseRequestsLabel = Label("طلبات الشراء المفتوحة", "Open purchase requests");
			OpenPurchaseRequestsText = Figure();
			TodayExpensesText = Figure();
			TodayProfitCard = new Border { Cursor = Cursors.Hand };
			TodayProfitCard.MouseLeftButtonUp += TodayProfit_Click;
			TodayProfitText = Figure();
			LowStockText = Figure();
			PendingShortageCard = new Border { Cursor = Cursors.Hand };
			PendingShortageCard.MouseLeftButtonUp += PendingShortage_Click;
			PendingShortageText = Figure();
			PendingSurplusCard = new Border { Cursor = Cursors.Hand };
			PendingSurplusCard.MouseLeftButtonUp += PendingSurplus_Click;
			PendingSurplusText = Figure();

			DashboardMetrics = new UniformGrid
			{
				Columns = 4,
				Children =
				{
					Tile(Label("مبيعات اليوم", "Today's sales"), TodaySalesText, key: "sales.total"),
					Tile(TodayReturnsLabel, TodayReturnsText, key: "sales.returns"),
					Tile(SalesInvoiceCountLabel, InvoiceCountText, key: "sales.count"),
					Tile(Label("النقد", "Cash"), TodayCashText, key: "sales.cash"),
					Tile(Label("البطاقة", "Card"), TodayCardText, key: "sales.card"),
					Tile(TodayTransferLabel, TodayTransferText, key: "sales.transfer"),
					Tile(Label("مشتريات اليوم", "Today's purchases"), TodayPurchasesText, key: "ops.purchases"),
					Tile(PurchaseInvoiceCountLabel, PurchaseInvoiceCountText, key: "ops.purchases.count"),
					Tile(OpenPurchaseRequestsLabel, OpenPurchaseRequestsText, key: "ops.purchaseRequests"),
					Tile(Label("مصروفات اليوم", "Today's expenses"), TodayExpensesText, key: "ops.expenses"),
					Tile(Label("ربح اليوم", "Today's profit"), TodayProfitText, TodayProfitCard, "sales.profit"),
					Tile(Label("أصناف منخفضة المخزون", "Low stock"), LowStockText, key: "ops.lowstock"),
					Tile(Label("عجز معلق", "Pending shortage"), PendingShortageText, PendingShortageCard, "ops.shortage"),
					Tile(Label("زيادة معلقة", "Pending surplus"), PendingSurplusText, PendingSurplusCard, "ops.surplus"),
				},
			};
			SalesSection = new StackPanel { Children = { DashboardMetrics } };

			AccountsTitle = new TextBlock { Text = UiLanguage.T("الحسابات", "Accounts"), FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4) };
			SelectedAccountsTotalButton = CommandButton(UiLanguage.T("إجمالي المحدد", "Selected total"), SelectedAccountsTotal_Click);
			AccountsHeader = new WrapPanel { Children = { AccountsTitle, SelectedAccountsTotalButton } };

			var accountName = new FrameworkElementFactory(typeof(TextBlock));
			accountName.SetBinding(TextBlock.TextProperty, new Binding(nameof(DashboardAccountView.Name)));
			var accountBalance = new FrameworkElementFactory(typeof(TextBlock));
			accountBalance.SetBinding(TextBlock.TextProperty, new Binding(nameof(DashboardAccountView.Balance)) { StringFormat = "N2" });
			var accountStack = new FrameworkElementFactory(typeof(StackPanel));
			accountStack.AppendChild(accountName);
			accountStack.AppendChild(accountBalance);
			var accountCard = new FrameworkElementFactory(typeof(Border));
			accountCard.SetValue(UIElement.AllowDropProperty, true);
			accountCard.SetValue(Border.PaddingProperty, new Thickness(8));
			accountCard.SetValue(FrameworkElement.MarginProperty, new Thickness(4));
			accountCard.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(AccountDragStart));
			accountCard.AddHandler(UIElement.PreviewMouseMoveEvent, new MouseEventHandler(AccountDragMove));
			accountCard.AddHandler(UIElement.DropEvent, new DragEventHandler(AccountDrop));
			accountCard.AppendChild(accountStack);
			DashboardAccounts = new ItemsControl { ItemTemplate = new DataTemplate { VisualTree = accountCard } };

			DashboardContent = new StackPanel
			{
				Margin = new Thickness(8),
				Children =
				{
					CustomizeDashboardButton,
					QuickActionsTitle,
					HomeCompanyHeader,
					QuickActionsSurface,
					SalesSection,
					AccountsHeader,
					DashboardAccounts,
				},
			};
			DashboardPanel = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = DashboardContent };
			DashboardPanel.SizeChanged += Dashboard_SizeChanged;

			// Products
			ProductToolsButton = CommandButton(UiLanguage.T("أدوات الأصناف", "Product tools"), ProductTools_Click);
			var inventoryReportItem = new MenuItem { Header = UiLanguage.T("تقرير المخزون", "Inventory report") };
			inventoryReportItem.Click += InventoryReport_Click;
			var exportProductsItem = new MenuItem { Header = UiLanguage.T("تصدير الأصناف", "Export products") };
			exportProductsItem.Click += ExportProducts_Click;
			var importProductsItem = new MenuItem { Header = UiLanguage.T("استيراد الأصناف", "Import products") };
			importProductsItem.Click += ImportProducts_Click;
			ProductToolsButton.ContextMenu = new ContextMenu { Items = { inventoryReportItem, exportProductsItem, importProductsItem } };
			ProductActionsBar = new WrapPanel
			{
				Children =
				{
					CommandButton(UiLanguage.T("إضافة صنف", "Add product"), AddProduct_Click),
					CommandButton(UiLanguage.T("تعديل", "Edit"), EditProduct_Click),
					CommandButton(UiLanguage.T("تعديل المخزون", "Adjust stock"), AdjustStock_Click),
					CommandButton(UiLanguage.T("طباعة الباركود", "Print barcodes"), PrintBarcodes_Click),
					ProductToolsButton,
				},
			};
			ProductSearchBox = new TextBox { MinWidth = 220, Margin = new Thickness(2) };
			ProductSearchBox.KeyDown += ProductSearchBox_KeyDown;
			ProductFiltersBar = new WrapPanel { Children = { ProductSearchBox, CommandButton(UiLanguage.T("بحث", "Search"), SearchProducts_Click) } };

			var favoriteButton = new FrameworkElementFactory(typeof(Button));
			favoriteButton.SetValue(ContentControl.ContentProperty, "★");
			favoriteButton.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(ProductFavorite_Click));
			ProductFavoriteColumn = new DataGridTemplateColumn { Width = new DataGridLength(38), CellTemplate = new DataTemplate { VisualTree = favoriteButton } };
			ProductsGrid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, Columns = { ProductFavoriteColumn } };
			ProductsGrid.MouseDoubleClick += ProductsGrid_DoubleClick;

			ProductsPanel = new Grid { Visibility = Visibility.Collapsed };
			ProductsPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			ProductsPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			ProductsPanel.RowDefinitions.Add(new RowDefinition());
			Grid.SetRow(ProductFiltersBar, 1);
			Grid.SetRow(ProductsGrid, 2);
			ProductsPanel.Children.Add(ProductActionsBar);
			ProductsPanel.Children.Add(ProductFiltersBar);
			ProductsPanel.Children.Add(ProductsGrid);

			// Customers and suppliers
			EditPartnerButton = CommandButton(UiLanguage.T("تعديل", "Edit"), EditPartner_Click);
			AddPartnerButton = CommandButton(UiLanguage.T("إضافة", "Add"), AddPartner_Click);
			PartnerSearchBox = new TextBox { MinWidth = 220, Margin = new Thickness(2) };
			PartnerSearchBox.KeyDown += PartnerSearchBox_KeyDown;
			var partnerBar = new WrapPanel
			{
				Children =
				{
					EditPartnerButton,
					CommandButton(UiLanguage.T("كشف حساب", "Statement"), PartnerStatement_Click),
					AddPartnerButton,
					CommandButton(UiLanguage.T("بحث", "Search"), SearchPartners_Click),
					PartnerSearchBox,
				},
			};
			PartnersGrid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true };
			PartnersPanel = new Grid { Visibility = Visibility.Collapsed };
			PartnersPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			PartnersPanel.RowDefinitions.Add(new RowDefinition());
			Grid.SetRow(PartnersGrid, 1);
			PartnersPanel.Children.Add(partnerBar);
			PartnersPanel.Children.Add(PartnersGrid);

			var pages = new Grid { Children = { DashboardPanel, ProductsPanel, PartnersPanel } };
			var main = new Grid();
			main.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			main.RowDefinitions.Add(new RowDefinition());
			Grid.SetRow(pages, 1);
			main.Children.Add(MainHeaderBar);
			main.Children.Add(pages);

			var root = new Grid();
			root.ColumnDefinitions.Add(SideColumn);
			root.ColumnDefinitions.Add(new ColumnDefinition());
			Grid.SetColumn(main, 1);
			root.Children.Add(Sidebar);
			root.Children.Add(main);
			Content = root;
		}

		private static readonly HashSet<string> CatalogSortable = ["ProductNumber", "NameAr", "Category", "Unit", "SalePrice", "CurrentQuantity"];

		private void ApplyEmployeeActivityNavText()
		{
			_employeeActivityNav.Content = UiLanguage.T("حركات الموظفين", "Employee activity");
		}
		
		/// <summary>
		/// Recounts only after the modal dialog closes, passing true where the timer tick passes
		/// false.
		/// </summary>
		private async void StockExpiry_Click(object _, RoutedEventArgs __)
		{
			new StockExpiryWindow { Owner = this }.ShowDialog();
			await CountExpiryAsync(true);
		}

		private async void ExpiryRefresh_Tick(object _, EventArgs __) => await CountExpiryAsync(false);

		private void ExpiryNav_Unloaded(object _, EventArgs __)
		{
			// Detaches from the static UiLanguage.Changed event, which would otherwise keep this
			// window reachable.
			UiLanguage.Changed -= ExpiryLanguage_Changed;
		}
		
		private async void ExpiryLanguage_Changed()
		{
			await CountExpiryAsync(true);
		}
		
		private void DashboardAccount_MouseUp(object _, MouseButtonEventArgs e)
		{
			// Ignores clicks when explanations are not permitted or when the clicked element's
			// DataContext is not an account view.
			if (e.ChangedButton != MouseButton.Left || !FigureDrawers.CanExplainAccount || ((e.OriginalSource as FrameworkElement)?.DataContext is not DashboardAccountView v))
			{
				return;
			}
			FigureDrawers.ShowAccount(this, v.Id, v.Name, v.Number);
			e.Handled = true;
		}

		private void DashboardAccount_KeyDown(object _, KeyEventArgs e)
		{
			if (e.Key != Key.Space && e.Key != Key.Enter || !FigureDrawers.CanExplainAccount || ((e.OriginalSource as FrameworkElement)?.DataContext is not DashboardAccountView v))
			{
				return;
			}
			FigureDrawers.ShowAccount(this, v.Id, v.Name, v.Number);
			e.Handled = true;
		}
		
		private void FitmentSearch_Click(object _, RoutedEventArgs __)
		{
			new FitmentSearchWindow(null) { Owner = this }.ShowDialog();
		}

		private void ApplyFitmentNavText()
		{
			_fitmentNav.Content = UiLanguage.T("بحث قطع الغيار بالسيارة", "Find parts by vehicle");
		}

		private void FitmentNav_Unloaded(object _, EventArgs __) => UiLanguage.Changed -= ApplyFitmentNavText;

		private void ApplyModelsNavText()
		{
			_modelsNav.Content = UiLanguage.T("الموديلات والمقاسات", "Models and sizes");
		}

		/// <summary>
		/// Moves the named buttons, in array order, to the top of the target group, first detaching
		/// each from its current panel because an element can have only one parent. A name missing
		/// from buttons does not use up a slot: with [a, b, c] and b missing, a goes to 0 and c to
		/// 1.
		/// </summary>
		private static void MoveNavButtons(Expander target, string[] names, Dictionary<string, Button> buttons)
		{
			Panel panel = (Panel)target.Content;
			int index = 0;
			foreach (string name in names)
			{
				if (!buttons.TryGetValue(name, out Button? button))
				{
					continue;
				}
				if (button.Parent is Panel previous)
				{
					previous.Children.Remove(button);
				}
				panel.Children.Insert(index++, button);
			}
		}

		private void ApplyRetailNavText()
		{
			_priceCheckNav.Content = UiLanguage.T("فحص السعر", "Price check");
			_shelfLabelsNav.Content = UiLanguage.T("ملصقات الرفوف", "Shelf labels");
		}

		private void ApplyServiceNavText()
		{
			_repairsNav.Content = UiLanguage.T("الصيانة", "Repairs");
			_warrantyNav.Content = UiLanguage.T("الضمان", "Warranty");
		}

		/// <summary>
		/// Walks value to StackPanel to Border, the nesting Tile builds, and returns null when the
		/// grandparent is not a Border.
		/// </summary>
		internal static Border? TileBorder(TextBlock value) => ((FrameworkElement)value.Parent).Parent as Border;

		/// <summary>
		/// The allowed check runs on every click or key press, so permission changes take effect
		/// without rewiring. A value outside a Border tile is skipped.
		/// </summary>
		private void AddTileDrill(TextBlock value, Func<bool> allowed, Action open, string ar, string en)
		{
			if (TileBorder(value) is not Border border)
			{
				return;
			}
			_tileDrills.Add((border, allowed, open, ar, en));
			border.MouseLeftButtonUp += (_, e) => { if (allowed()) { open(); e.Handled = true; } };
			border.KeyDown += (_, e) => { if ((e.Key == Key.Space || e.Key == Key.Enter) && allowed()) { open(); e.Handled = true; } };
		}

		private bool UserCan(string code) => _currentUser.HasPermission(code);

		internal static class DashboardPrefs
		{
			private const string InvoiceCountsVersion = "prefs.invoice-counts-v1";

			private const string SummaryVersion = "prefs.today-summary-v1";

			/// <summary>
			/// Uses the user's Guid in "N" form (32 hex digits) and falls back to "default" when
			/// there is no user.
			/// </summary>
			internal static string File(Guid? user)
				=> System.IO.Path.Combine(AppPaths.Root, "prefs", "dashboard-" + (user?.ToString("N") ?? "default") + ".json");

			/// <summary>
			/// A missing or invalid file yields the defaults. Each marker's Add returns true only
			/// when the marker is absent, so its one-time hide runs once and a later unhide holds
			/// once the set is saved.
			/// </summary>
			internal static HashSet<string> LoadHidden(Guid? user)
			{
				HashSet<string> hidden;
				try
				{
					hidden = JsonSerializer.Deserialize<HashSet<string>>(System.IO.File.ReadAllText(File(user))) ?? DefaultHidden();
				}
				catch
				{
					hidden = DefaultHidden();
				}

				if (hidden.Add(InvoiceCountsVersion))
				{
					_ = hidden.Add("ops.purchases.count");
				}

				// The summary hides once, and only when the old home-pulse file
				// carries the "hidden" value.
				if (hidden.Add(SummaryVersion))
				{
					// If the legacy file is missing or unreadable, the summary stays visible; any
					// other exception propagates.
					try
					{
						if (System.IO.File.ReadAllText(System.IO.Path.Combine(AppPaths.Root, "home-pulse.json")).Trim() == "hidden")
						{
							_ = hidden.Add("sales.summary");
						}
					}
					catch (IOException)
					{
					}
					catch (UnauthorizedAccessException)
					{
					}
				}

				return hidden;
			}

			/// <summary>
			/// The defaults carry the invoice-counts marker but not the summary marker, so the
			/// legacy summary check still runs for a fresh set.
			/// </summary>
			private static HashSet<string> DefaultHidden() =>
			[
				"quick.receipt", "quick.payment", "quick.expense",
				"sales.count",
				"ops.purchases.count",
				InvoiceCountsVersion,
			];

			internal static void SaveHidden(Guid? user, IEnumerable<string> hidden)
			{
				string file = File(user);
				Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file)!);
				// Sorting ordinally makes the saved file identical whatever order the set
				// enumerates in.
				System.IO.File.WriteAllText(file, JsonSerializer.Serialize(hidden.Order(StringComparer.Ordinal)));
			}
		}

		internal sealed partial record DashboardAccountView(Guid Id, string Name, decimal Balance, string Number, string Detail);
	}
}

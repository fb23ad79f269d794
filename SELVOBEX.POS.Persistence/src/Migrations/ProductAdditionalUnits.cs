/*
 * Adds multi-unit selling to the SQLite schema: a ProductUnitOptions table links a product to
 * extra units, a default sale unit goes on products, and nullable unit snapshot columns go on
 * sales and purchase invoice lines. Up creates the table and its indexes before the triggers,
 * since the triggers query it. Down undoes the work in reverse order: triggers first, then the
 * table, then the added columns.
 */
#pragma warning disable CA1861
using System;
using Microsoft.EntityFrameworkCore.Migrations;

namespace SELVOBEX.POS.Persistence.Migrations;

[global::Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(PosDbContext))]
[global::Microsoft.EntityFrameworkCore.Migrations.Migration("20261018192713_ProductAdditionalUnits")]
public partial class ProductAdditionalUnits : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable, so existing invoice lines stay valid without a backfill.
        migrationBuilder.AddColumn<string>(name: "UnitSnapshotJson", table: "SalesInvoiceLines", type: "TEXT", nullable: true);
        migrationBuilder.AddColumn<string>(name: "UnitSnapshotJson", table: "PurchaseInvoiceLines", type: "TEXT", nullable: true);
        migrationBuilder.AddColumn<Guid>(name: "DefaultSaleUnitId", table: "Products", type: "TEXT", nullable: true);
        // Both foreign keys use Restrict, so a product or unit that still has option rows cannot
        // be deleted. Barcode uses NOCASE collation, so comparisons and the unique index below
        // ignore ASCII letter case.
        migrationBuilder.CreateTable(name: "ProductUnitOptions", columns: table => new { Id = table.Column<Guid>(type: "TEXT", nullable: false), ProductId = table.Column<Guid>(type: "TEXT", nullable: false), UnitId = table.Column<Guid>(type: "TEXT", nullable: false), BaseFactor = table.Column<decimal>(type: "TEXT", precision: 28, scale: 12, nullable: false), Barcode = table.Column<string>(type: "TEXT", collation: "NOCASE", nullable: true), SalePrice = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false), IsActive = table.Column<bool>(type: "INTEGER", nullable: false), CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false), UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true), CreatedById = table.Column<Guid>(type: "TEXT", nullable: true), UpdatedById = table.Column<Guid>(type: "TEXT", nullable: true) }, constraints: table => { table.PrimaryKey("PK_ProductUnitOptions", x => x.Id); table.ForeignKey(name: "FK_ProductUnitOptions_Products_ProductId", column: x => x.ProductId, principalTable: "Products", principalColumn: "Id", onDelete: ReferentialAction.Restrict); table.ForeignKey(name: "FK_ProductUnitOptions_Units_UnitId", column: x => x.UnitId, principalTable: "Units", principalColumn: "Id", onDelete: ReferentialAction.Restrict); });
        // The filter leaves null and empty barcodes out of the index, so any number of options may
        // have no barcode. A filled barcode must be unique among options, and 'ab12' and 'AB12'
        // count as the same.
        migrationBuilder.CreateIndex(name: "IX_ProductUnitOptions_Barcode", table: "ProductUnitOptions", column: "Barcode", unique: true, filter: "Barcode IS NOT NULL AND Barcode <> ''");
        // Allows at most one option row per product and unit pair.
        migrationBuilder.CreateIndex(name: "IX_ProductUnitOptions_ProductId_UnitId", table: "ProductUnitOptions", columns: ["ProductId", "UnitId"], unique: true);
        migrationBuilder.CreateIndex(name: "IX_ProductUnitOptions_UnitId", table: "ProductUnitOptions", column: "UnitId");
        // The unique index covers only this table, so these triggers extend barcode uniqueness
        // across Products and ProductUnitOptions in both directions, again ignoring case. The last
        // trigger fires only when UnitId actually changes and the product has any option row,
        // active or not.
        migrationBuilder.Sql(@"CREATE TRIGGER UnitBarcodeInsert BEFORE INSERT ON ProductUnitOptions
WHEN NEW.Barcode IS NOT NULL AND NEW.Barcode <> '' AND EXISTS(SELECT 1 FROM Products WHERE Barcode=NEW.Barcode COLLATE NOCASE)
BEGIN SELECT RAISE(ABORT,'Unit barcode already belongs to an item'); END;
CREATE TRIGGER UnitBarcodeUpdate BEFORE UPDATE OF Barcode ON ProductUnitOptions
WHEN NEW.Barcode IS NOT NULL AND NEW.Barcode <> '' AND EXISTS(SELECT 1 FROM Products WHERE Barcode=NEW.Barcode COLLATE NOCASE)
BEGIN SELECT RAISE(ABORT,'Unit barcode already belongs to an item'); END;
CREATE TRIGGER ProductUnitBarcodeInsert BEFORE INSERT ON Products
WHEN NEW.Barcode IS NOT NULL AND NEW.Barcode <> '' AND EXISTS(SELECT 1 FROM ProductUnitOptions WHERE Barcode=NEW.Barcode COLLATE NOCASE)
BEGIN SELECT RAISE(ABORT,'Item barcode already belongs to a unit'); END;
CREATE TRIGGER ProductUnitBarcodeUpdate BEFORE UPDATE OF Barcode ON Products
WHEN NEW.Barcode IS NOT NULL AND NEW.Barcode <> '' AND EXISTS(SELECT 1 FROM ProductUnitOptions WHERE Barcode=NEW.Barcode COLLATE NOCASE)
BEGIN SELECT RAISE(ABORT,'Item barcode already belongs to a unit'); END;
CREATE TRIGGER ProductBaseUnitConfigured BEFORE UPDATE OF UnitId ON Products
WHEN NEW.UnitId <> OLD.UnitId AND EXISTS(SELECT 1 FROM ProductUnitOptions WHERE ProductId=OLD.Id)
BEGIN SELECT RAISE(ABORT,'Cannot change the base unit of a configured multi-unit item'); END;");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The Products triggers query ProductUnitOptions, so they are dropped before the table. If
        // they were left behind, later writes to Products would fail on the missing table.
        migrationBuilder.Sql("DROP TRIGGER IF EXISTS UnitBarcodeInsert; DROP TRIGGER IF EXISTS UnitBarcodeUpdate; DROP TRIGGER IF EXISTS ProductUnitBarcodeInsert; DROP TRIGGER IF EXISTS ProductUnitBarcodeUpdate; DROP TRIGGER IF EXISTS ProductBaseUnitConfigured;");
        migrationBuilder.DropTable(name: "ProductUnitOptions");
        migrationBuilder.Sql("ALTER TABLE SalesInvoiceLines DROP COLUMN UnitSnapshotJson; ALTER TABLE PurchaseInvoiceLines DROP COLUMN UnitSnapshotJson; ALTER TABLE Products DROP COLUMN DefaultSaleUnitId;");
    }
}
#pragma warning restore CA1861

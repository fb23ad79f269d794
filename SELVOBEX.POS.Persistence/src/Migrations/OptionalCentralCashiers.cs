/*
 * Extends a point-of-sale SQLite schema in a single Up pass. Users gain an optional warehouse
 * link, and the pass adds tables for branches, cashier terminals, a cashier operation log and
 * per-entity origin records. Indexes and foreign keys are created only after their tables and
 * columns exist. CashierTerminals comes after BusinessBranches because its foreign key points
 * there, and FinancialAccounts and Warehouses must already exist. Triggers run last, so both logs
 * accept inserts but never updates or deletes.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable
namespace SELVOBEX.POS.Persistence.Migrations {
 [DbContext(typeof(PosDbContext)), Migration("20261026132830_OptionalCentralCashiers")]
 public partial class OptionalCentralCashiers:Migration{ protected override void Up(MigrationBuilder migrationBuilder)
  { migrationBuilder.AddColumn<Guid>("WarehouseId","Users","TEXT",nullable:true);
   // The unique index on Code means no two branches can share a code.
   migrationBuilder.CreateTable("BusinessBranches", table=>new{Id=table.Column<Guid>("TEXT",nullable:false),Code=table.Column<string>("TEXT",maxLength:24,nullable:false),Name=table.Column<string>("TEXT",maxLength:100,nullable:false),IsActive=table.Column<bool>("INTEGER",nullable:false)},constraints: table=>table.PrimaryKey("PK_BusinessBranches", x=>x.Id));
   // TerminalId and UserId have no foreign keys, so rows are not tied by constraint to existing
   // terminals or users. The composite index supports lookups by terminal, then user, then a
   // CreatedUtc range.
   migrationBuilder.CreateTable("CashierOperations", table=>new{Id=table.Column<Guid>("TEXT",nullable:false),TerminalId=table.Column<Guid>("TEXT",nullable:false),UserId=table.Column<Guid>("TEXT",nullable:false),Kind=table.Column<string>("TEXT",maxLength:24,nullable:false),PayloadHash=table.Column<string>("TEXT",maxLength:64,nullable:false),ResultJson=table.Column<string>("TEXT",nullable:false),CreatedUtc=table.Column<DateTime>("TEXT",nullable:false)},constraints: table=>table.PrimaryKey("PK_CashierOperations", x=>x.Id));
   // The composite key allows one origin row per (EntityType, EntityId), so a second insert for
   // the same entity fails. With no foreign keys and the triggers below, the stored names keep
   // their first-written values even after a rename.
   migrationBuilder.CreateTable("OperationOrigins", table=>new{EntityType=table.Column<string>("TEXT",maxLength:64,nullable:false),EntityId=table.Column<Guid>("TEXT",nullable:false),TerminalId=table.Column<Guid>("TEXT",nullable:false),BranchId=table.Column<Guid>("TEXT",nullable:false),TerminalName=table.Column<string>("TEXT",maxLength:100,nullable:false),BranchName=table.Column<string>("TEXT",maxLength:100,nullable:false),UserId=table.Column<Guid>("TEXT",nullable:true),CreatedUtc=table.Column<DateTime>("TEXT",nullable:false)},constraints: table=>table.PrimaryKey("PK_OperationOrigins", x=>new{x.EntityType,x.EntityId}));
   // SecretHash is nullable, so a terminal can exist without a stored secret.
   migrationBuilder.CreateTable("CashierTerminals", table=>new{Id=table.Column<Guid>("TEXT",nullable:false),BranchId=table.Column<Guid>("TEXT",nullable:false),Name=table.Column<string>("TEXT",maxLength:100,nullable:false),DeviceId=table.Column<string>("TEXT",maxLength:80,nullable:false),IsPrimary=table.Column<bool>("INTEGER",nullable:false),CashAccountId=table.Column<Guid>("TEXT",nullable:false),SecretHash=table.Column<string>("TEXT",maxLength:64,nullable:true),IsActive=table.Column<bool>("INTEGER",nullable:false),Revision=table.Column<long>("INTEGER",nullable:false),RegisteredUtc=table.Column<DateTime>("TEXT",nullable:false)},constraints: table=>{ table.PrimaryKey("PK_CashierTerminals", x=>x.Id);
    // With Restrict, a branch cannot be deleted while any terminal references it.
    table.ForeignKey("FK_CashierTerminals_BusinessBranches_BranchId", x=>x.BranchId,"BusinessBranches","Id",principalSchema:null,onDelete:ReferentialAction.Restrict);
    // Restrict here, plus the unique CashAccountId index, binds each cash account to at most one
    // terminal and keeps it from being deleted while in use.
    table.ForeignKey("FK_CashierTerminals_FinancialAccounts_CashAccountId", x=>x.CashAccountId,"FinancialAccounts","Id",principalSchema:null,onDelete:ReferentialAction.Restrict);});
   migrationBuilder.CreateIndex("IX_Users_WarehouseId","Users","WarehouseId");migrationBuilder.CreateIndex("IX_BusinessBranches_Code","BusinessBranches","Code",unique:true);
   migrationBuilder.CreateIndex("IX_CashierOperations_TerminalId_UserId_CreatedUtc","CashierOperations",new[]{"TerminalId","UserId","CreatedUtc"});
   migrationBuilder.CreateIndex("IX_CashierTerminals_BranchId","CashierTerminals","BranchId");migrationBuilder.CreateIndex("IX_CashierTerminals_CashAccountId","CashierTerminals","CashAccountId",unique:true);
   // A unique DeviceId means a device can be registered only once.
   migrationBuilder.CreateIndex("IX_CashierTerminals_DeviceId","CashierTerminals","DeviceId",unique:true);
   migrationBuilder.CreateIndex("IX_OperationOrigins_BranchId_TerminalId_CreatedUtc","OperationOrigins",new[]{"BranchId","TerminalId","CreatedUtc"});
   // WarehouseId is nullable, so existing users pass the constraint with no warehouse. A set value
   // must match a Warehouses row, which then cannot be deleted.
   migrationBuilder.AddForeignKey("FK_Users_Warehouses_WarehouseId","Users","WarehouseId","Warehouses",principalColumn:"Id",onDelete:ReferentialAction.Restrict);
   // Each BEFORE trigger calls RAISE(ABORT), which cancels the whole statement with the given
   // message. Any EF Core update or delete on these tables therefore fails, while inserts are
   // unaffected.
   migrationBuilder.Sql("CREATE TRIGGER Protect_OperationOrigins_Update BEFORE UPDATE ON OperationOrigins BEGIN SELECT RAISE(ABORT,'Stored operation origin is immutable'); END;\r\n" +
"CREATE TRIGGER Protect_OperationOrigins_Delete BEFORE DELETE ON OperationOrigins BEGIN SELECT RAISE(ABORT,'Stored operation origin is immutable'); END;\r\n" +
"CREATE TRIGGER Protect_CashierOperations_Update BEFORE UPDATE ON CashierOperations BEGIN SELECT RAISE(ABORT,'Stored cashier operation is immutable'); END;\r\n" +
"CREATE TRIGGER Protect_CashierOperations_Delete BEFORE DELETE ON CashierOperations BEGIN SELECT RAISE(ABORT,'Stored cashier operation is immutable'); END;"); }}
}

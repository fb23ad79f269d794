/*
 * Adds a non-null boolean IsScaleProduct column to the Products table and describes, as the target
 * model, every table, key, index and relationship once that column exists. Up runs a single ALTER
 * TABLE ADD COLUMN with a default of false, so every existing product reads as not sold by weight
 * until something writes 1. Down removes the column with a literal SQLite statement.
 * BuildTargetModel declares the model in three passes: first each entity's columns, keys and
 * indexes, then the foreign keys between them, then the collection navigations on the principal
 * side. EF Core runs Up and Down in sequence with the other migrations of PosDbContext and records
 * this migration's id once Up has been applied.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

namespace SELVOBEX.POS.Persistence.Migrations {
    /// <inheritdoc />
    [global::Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(global::SELVOBEX.POS.Persistence.PosDbContext))]
    [global::Microsoft.EntityFrameworkCore.Migrations.Migration("20261016102351_ProductScaleType")]
    public class ProductScaleType : global::Microsoft.EntityFrameworkCore.Migrations.Migration {
        /// <inheritdoc />
        protected override void Up(global::Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder) {
            // Existing rows take the default, so SQLite writes 0 (false) into every current
            // product. SQLite accepts a NOT NULL column added by ALTER TABLE only when it has a
            // non-null default, so the default is what lets this step succeed on a table that
            // already has rows. New products get 0 unless they set the flag.
            migrationBuilder.AddColumn<bool>(
                name: "IsScaleProduct",
                table: "Products",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(global::Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder) {
            // Runs as literal SQL with no provider translation. SQLite's DROP COLUMN refuses a
            // column that is indexed or named in a constraint. IsScaleProduct has neither in this
            // model, so the drop succeeds, but an index added on it later would make this step
            // fail. Any flags stored in the column are lost, and running Up again brings every
            // product back as 0.
            migrationBuilder.Sql("ALTER TABLE Products DROP COLUMN IsScaleProduct;");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(global::Microsoft.EntityFrameworkCore.ModelBuilder modelBuilder) {
            // Describes the whole schema as it stands after Up. When EF Core needs the
            // post-migration shape of a table it reads this model, not the current entity classes,
            // so it has to agree with what Up produces. The ProductVersion annotation only records
            // which EF Core build wrote the model and adds nothing to the database.
            modelBuilder
                .HasAnnotation("ProductVersion", "8.0.20");

            // Audit rows name their target by EntityName plus a text EntityId rather than by a
            // foreign key. Any entity can therefore be logged whatever the type of its key, and
            // deleting the entity never touches or blocks its audit rows.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Auditing.AuditLog", b =>
                {
                    // ValueGeneratedOnAdd on a Guid key means EF Core assigns a new Guid on the
                    // client when an entity is added with Guid.Empty, before the INSERT runs.
                    // SQLite stores the Guid as TEXT. Every Guid Id below follows the same rule.
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // Required: a null Action makes the INSERT fail with a NOT NULL error.
                    // DeviceName and EntityName below have the same rule.
                    b.Property<string>("Action")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // DateTime values are stored as TEXT in EF Core's SQLite format. That text
                    // sorts in time order as long as every value uses the same format, which is
                    // what lets the CreatedAtUtc index serve date ranges and ordering. The stored
                    // text carries no time zone; Utc in the name is a naming rule only.
                    b.Property<global::System.DateTime>("CreatedAtUtc")
                        .HasColumnType("TEXT");

                    // CreatedById, UpdatedById and UserId are nullable Guids with no relationship
                    // configured, so the database accepts any value here, including null.
                    b.Property<global::System.Guid?>("CreatedById")
                        .HasColumnType("TEXT");

                    b.Property<string>("DeviceName")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // Optional text, not a Guid: any key type can be written here, and a row may
                    // name no entity id at all.
                    b.Property<string>("EntityId")
                        .HasColumnType("TEXT");

                    b.Property<string>("EntityName")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // NewValuesJson and OldValuesJson are both optional, and the database doesn't
                    // check that either holds valid JSON.
                    b.Property<string>("NewValuesJson")
                        .HasColumnType("TEXT");

                    b.Property<string>("OldValuesJson")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("UpdatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("UpdatedById")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("UserId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Single-column index for reading the log by time range or in time order.
                    b.HasIndex("CreatedAtUtc");

                    // Composite index led by EntityName. It serves lookups by EntityName alone or
                    // by EntityName and EntityId together, for example every row for one product
                    // id, but a lookup on EntityId alone can't use it.
                    b.HasIndex("EntityName", "EntityId");

                    b.ToTable("AuditLogs");
                });

            // Categories carry soft-delete fields next to IsActive. A hard delete of a category
            // that still has products is refused, because the Product relationship below uses
            // Restrict.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Catalog.Category", b =>
                {
                    // Same client-assigned Guid key rule as AuditLog.
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("CreatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("CreatedById")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("DeletedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("DeletedById")
                        .HasColumnType("TEXT");

                    b.Property<string>("ImagePath")
                        .HasColumnType("TEXT");

                    // IsActive and IsDeleted are separate INTEGER columns holding 0 or 1, so a row
                    // can be inactive without being deleted, and the reverse.
                    b.Property<bool>("IsActive")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsDeleted")
                        .HasColumnType("INTEGER");

                    // Required and capped at 150 in the model. SQLite TEXT enforces no length, so
                    // a longer name is stored as given unless it is checked before saving.
                    b.Property<string>("NameAr")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasMaxLength(150);

                    b.Property<string>("NameEn")
                        .HasColumnType("TEXT");

                    // Plain INTEGER with no uniqueness, so two categories may share a SortOrder
                    // value.
                    b.Property<int>("SortOrder")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.DateTime?>("UpdatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("UpdatedById")
                        .HasColumnType("TEXT");

                    b.Property<string>("Usage")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Unique over all rows, soft-deleted ones included, because the index has no
                    // filter: a category with IsDeleted = 1 still blocks a new category with the
                    // same NameAr. The comparison uses SQLite's default BINARY collation, so names
                    // that differ only in letter case count as different.
                    b.HasIndex("NameAr")
                        .IsUnique();

                    b.ToTable("Categories");
                });

            // Product rows hold prices, cost, stock level, tax fields and the IsScaleProduct flag.
            // CategoryId and UnitId are required foreign keys, wired in the relationship pass
            // further down.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Catalog.Product", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // Nullable decimal with no precision recorded. Like every decimal in this
                    // model it is stored as TEXT, because SQLite has no decimal type.
                    b.Property<decimal?>("AlternateSalePrice")
                        .HasColumnType("TEXT");

                    // Capped at 64 in the model only; SQLite doesn't enforce the length.
                    b.Property<string>("Barcode")
                        .HasColumnType("TEXT")
                        .HasMaxLength(64);

                    // Non-nullable Guid, so every product must reference a category; the
                    // relationship below makes that category one that exists.
                    b.Property<global::System.Guid>("CategoryId")
                        .HasColumnType("TEXT");

                    // HasPrecision(18, 4) records up to 18 digits with 4 after the point, e.g.
                    // 12345.6789. SQLite itself doesn't enforce it, so with this provider it is
                    // model metadata.
                    b.Property<decimal>("Cost")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("CreatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("CreatedById")
                        .HasColumnType("TEXT");

                    // Four decimal places allow fractional quantities such as 0.7500 or 2.2500 to
                    // be held, not only whole units.
                    b.Property<decimal>("CurrentQuantity")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("DeletedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("DeletedById")
                        .HasColumnType("TEXT");

                    b.Property<string>("ImagePath")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsActive")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsDeleted")
                        .HasColumnType("INTEGER");

                    // IsFavorite, IsScaleProduct and IsTaxable are independent flags; the database
                    // ties none of them to another column.
                    b.Property<bool>("IsFavorite")
                        .HasColumnType("INTEGER");

                    // The column Up adds. It appears here so the target model matches the table
                    // after the migration. Being non-nullable, every product holds exactly 0 or 1.
                    b.Property<bool>("IsScaleProduct")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsTaxable")
                        .HasColumnType("INTEGER");

                    // Required and capped at 250 in the model; SQLite stores longer text unless it
                    // is checked before saving.
                    b.Property<string>("NameAr")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasMaxLength(250);

                    b.Property<string>("NameEn")
                        .HasColumnType("TEXT");

                    b.Property<string>("Notes")
                        .HasColumnType("TEXT");

                    // Required, capped at 20 in the model, and unique through the index below.
                    b.Property<string>("ProductNumber")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasMaxLength(20);

                    b.Property<decimal>("PurchasePrice")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<decimal>("ReorderLevel")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<decimal>("SalePrice")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<string>("Sku")
                        .HasColumnType("TEXT")
                        .HasMaxLength(64);

                    // TaxCategory, TaxRate, TaxReasonCode and TaxReasonText are all optional, so a
                    // product may carry no tax data of its own. TaxRate has no precision recorded.
                    b.Property<string>("TaxCategory")
                        .HasColumnType("TEXT");

                    b.Property<decimal?>("TaxRate")
                        .HasColumnType("TEXT");

                    b.Property<string>("TaxReasonCode")
                        .HasColumnType("TEXT");

                    b.Property<string>("TaxReasonText")
                        .HasColumnType("TEXT");

                    // Required Guid reference to a Unit, wired in the relationship pass.
                    b.Property<global::System.Guid>("UnitId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("UpdatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("UpdatedById")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Unique only among rows that have a barcode. The filter keeps null barcodes
                    // out of the index, so any number of products may lack one, while two products
                    // with the same non-null barcode are rejected. The filter text goes into the
                    // CREATE INDEX statement as raw SQL.
                    b.HasIndex("Barcode")
                        .IsUnique()
                        .HasFilter("Barcode IS NOT NULL");

                    // Index on the foreign key. It serves lookups of one category's products and
                    // the check SQLite makes for referencing rows when a category is deleted.
                    b.HasIndex("CategoryId");

                    // Not unique, so two products may share an Arabic name, unlike categories and
                    // units.
                    b.HasIndex("NameAr");

                    // Unique with no filter: every product needs a distinct ProductNumber,
                    // soft-deleted products included.
                    b.HasIndex("ProductNumber")
                        .IsUnique();

                    // Same filtered rule as Barcode: many products may have no SKU, but a non-null
                    // SKU can appear on only one product.
                    b.HasIndex("Sku")
                        .IsUnique()
                        .HasFilter("Sku IS NOT NULL");

                    // Index on the UnitId foreign key, for the same reasons as the CategoryId
                    // index.
                    b.HasIndex("UnitId");

                    b.ToTable("Products");
                });

            // Modifier options belong to one product and carry a group name, a price and Required
            // and SingleChoice flags. All four name columns are required, so an option needs both
            // language names and both group names before it can be saved.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Catalog.ProductModifier", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("CreatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("CreatedById")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("DeletedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("DeletedById")
                        .HasColumnType("TEXT");

                    b.Property<string>("GroupNameAr")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("GroupNameEn")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsActive")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsDeleted")
                        .HasColumnType("INTEGER");

                    b.Property<string>("NameAr")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("NameEn")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // Price uses the same 18,4 precision as product prices; the database puts no
                    // sign or range on it.
                    b.Property<decimal>("Price")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("ProductId")
                        .HasColumnType("TEXT");

                    // Required and SingleChoice are stored per option row, so the database doesn't
                    // make options in one group agree on them.
                    b.Property<bool>("Required")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("SingleChoice")
                        .HasColumnType("INTEGER");

                    b.Property<int>("SortOrder")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.DateTime?>("UpdatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("UpdatedById")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Led by ProductId, so it serves fetching one product's modifiers with or
                    // without a filter on IsActive; a query on IsActive alone can't use it.
                    b.HasIndex("ProductId", "IsActive");

                    b.ToTable("ProductModifiers");
                });

            // A promotion has a start and end date, an IsActive flag, a Percent flag and a Value.
            // CategoryId and ProductId are both optional and have no relationship configured, so
            // the database doesn't check that they point at existing rows, and either, both or
            // neither may be set.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Catalog.Promotion", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("CategoryId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("CreatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("CreatedById")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("DeletedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("DeletedById")
                        .HasColumnType("TEXT");

                    // EndsUtc and StartsUtc are both required, but the database doesn't check that
                    // the end comes after the start.
                    b.Property<global::System.DateTime>("EndsUtc")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsActive")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsDeleted")
                        .HasColumnType("INTEGER");

                    b.Property<string>("NameAr")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("NameEn")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // Stored as 0 or 1. The database puts no range on Value whether Percent is 0
                    // or 1.
                    b.Property<bool>("Percent")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.Guid?>("ProductId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("StartsUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("UpdatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("UpdatedById")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Value")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Led by StartsUtc, then EndsUtc, then IsActive. It best serves queries that
                    // bound StartsUtc; a query filtering only on IsActive or EndsUtc can't use it
                    // from the left.
                    b.HasIndex("StartsUtc", "EndsUtc", "IsActive");

                    b.ToTable("Promotions");
                });

            // Units of measure, with a required Symbol and an optional StandardCode. A unit that
            // still has products can't be hard-deleted, because of the Restrict relationship
            // below.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Catalog.Unit", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("CreatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("CreatedById")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("DeletedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("DeletedById")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsActive")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsDeleted")
                        .HasColumnType("INTEGER");

                    // Required, capped at 80 in the model, and unique through the index below.
                    b.Property<string>("NameAr")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasMaxLength(80);

                    b.Property<string>("NameEn")
                        .HasColumnType("TEXT");

                    b.Property<string>("StandardCode")
                        .HasColumnType("TEXT");

                    // Required and capped at 20 in the model, but not unique, so two units may
                    // share a symbol.
                    b.Property<string>("Symbol")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasMaxLength(20);

                    b.Property<global::System.DateTime?>("UpdatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("UpdatedById")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Unique over all rows, soft-deleted units included, and compared with
                    // SQLite's default case-sensitive collation.
                    b.HasIndex("NameAr")
                        .IsUnique();

                    b.ToTable("Units");
                });

            // Keyed by a text Name of up to 50 characters rather than a Guid. There is one row per
            // named sequence, and the key has no value generation, so the caller must supply Name;
            // adding a second row with a Name already present fails on the primary key.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Common.DocumentSequence", b =>
                {
                    b.Property<string>("Name")
                        .HasColumnType("TEXT")
                        .HasMaxLength(50);

                    // A 64-bit integer, so the value can run past 2,147,483,647, the limit of an
                    // int.
                    b.Property<long>("CurrentValue")
                        .HasColumnType("INTEGER");

                    b.HasKey("Name");

                    b.ToTable("DocumentSequences");
                });

            // Each entry records an amount against a required FinancialAccount, with the account
            // balance before and after it. ReferenceId and ReferenceType name the source document
            // as plain columns, with no foreign key, so a source row can be deleted without
            // touching its entries.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Finance.AccountEntry", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("AccountId")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Amount")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    // BalanceAfter and BalanceBefore are stored as given; the database doesn't
                    // compute or check them against Amount.
                    b.Property<decimal>("BalanceAfter")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<decimal>("BalanceBefore")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("CreatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("CreatedById")
                        .HasColumnType("TEXT");

                    b.Property<string>("Description")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("EntryDateUtc")
                        .HasColumnType("TEXT");

                    // ReferenceId is a non-nullable Guid here, so every entry must name a source,
                    // unlike the optional ReferenceId on inventory movements.
                    b.Property<global::System.Guid>("ReferenceId")
                        .HasColumnType("TEXT");

                    b.Property<string>("ReferenceType")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // Stored as a plain INTEGER with no check constraint, so any int value is
                    // accepted.
                    b.Property<int>("Type")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.DateTime?>("UpdatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("UpdatedById")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Led by AccountId, then EntryDateUtc. It serves one account's entries in date
                    // order, or within a date range, without a separate sort.
                    b.HasIndex("AccountId", "EntryDateUtc");

                    b.ToTable("AccountEntries");
                });

            // A transfer moves an Amount between two required FinancialAccount rows, one per end,
            // and carries its own unique Number.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Finance.AccountTransfer", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Amount")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("CreatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("CreatedById")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("FromAccountId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Notes")
                        .HasColumnType("TEXT");

                    // Required, and unique through the index below; no length is recorded.
                    b.Property<string>("Number")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("ToAccountId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("TransferDateUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("UpdatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("UpdatedById")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // FromAccountId and ToAccountId each get their own index, so finding transfers
                    // out of or into one account needn't scan the table.
                    b.HasIndex("FromAccountId");

                    // Unique: a second transfer with the same Number is rejected.
                    b.HasIndex("Number")
                        .IsUnique();

                    b.HasIndex("ToAccountId");

                    // Supports listing transfers by date range or in date order.
                    b.HasIndex("TransferDateUtc");

                    b.ToTable("AccountTransfers");
                });

            // A revision stores before and after JSON of a document together with a required
            // Reason and two decimal changes. DocumentId has no relationship configured, so it may
            // name any kind of document, and the Purchase and IsReturn flags are plain 0 or 1
            // columns.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Finance.DocumentRevision", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // AfterJson and BeforeJson are both required, so a revision can't be saved
                    // without both snapshots.
                    b.Property<string>("AfterJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("BeforeJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("CreatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("CreatedById")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("DocumentId")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("DueChange")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsReturn")
                        .HasColumnType("INTEGER");

                    // Required, but not indexed or unique in this model.
                    b.Property<string>("Number")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("Purchase")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Reason")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<decimal>("TotalChange")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("UpdatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("UpdatedById")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("DocumentRevisions");
                });

            // Money accounts, each with a Balance, a Type and flags for IsSystem and
            // ShowOnDashboard. Entries, transfers, vouchers reference accounts with Restrict, so
            // an account with any of them can't be hard-deleted; IsDeleted exists next to it.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Finance.FinancialAccount", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // The stored balance; the database doesn't derive it from AccountEntries.
                    b.Property<decimal>("Balance")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("CreatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("CreatedById")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("DeletedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("DeletedById")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsActive")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsDeleted")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsSystem")
                        .HasColumnType("INTEGER");

                    // Required, capped at 150 in the model, and indexed without uniqueness below,
                    // so two accounts may share a name.
                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasMaxLength(150);

                    // Required, capped at 30 in the model, and unique over all rows, soft-deleted
                    // ones included.
                    b.Property<string>("Number")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasMaxLength(30);

                    b.Property<bool>("ShowOnDashboard")
                        .HasColumnType("INTEGER");

                    // Plain INTEGER with no check constraint.
                    b.Property<int>("Type")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.DateTime?>("UpdatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("UpdatedById")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Non-unique index for searching accounts by name.
                    b.HasIndex("Name");

                    b.HasIndex("Number")
                        .IsUnique();

                    b.ToTable("FinancialAccounts");
                });

            // A voucher moves an Amount against a required account and may name a counter account,
            // a customer or a supplier. Those three are optional foreign keys wired in the
            // relationship pass, so each may be null but, when set, must match an existing row.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Finance.Voucher", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("AccountId")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Amount")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("CounterAccountId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("CreatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("CreatedById")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("CustomerId")
                        .HasColumnType("TEXT");

                    // Required, so a voucher can't be saved without a description.
                    b.Property<string>("Description")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("ExternalReference")
                        .HasColumnType("TEXT");

                    // Voiding is a flag, so a voided voucher keeps its row and its unique Number,
                    // and a new voucher can't reuse that Number.
                    b.Property<bool>("IsVoided")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Number")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // PartyName and PaymentMethod are free text kept on the voucher itself.
                    b.Property<string>("PartyName")
                        .HasColumnType("TEXT");

                    b.Property<string>("PaymentMethod")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("SupplierId")
                        .HasColumnType("TEXT");

                    b.Property<int>("Type")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.DateTime?>("UpdatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("UpdatedById")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("VoucherDateUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Each foreign key gets its own index, which serves lookups by account,
                    // counter account, customer or supplier and the check made when one of those
                    // rows is deleted.
                    b.HasIndex("AccountId");

                    b.HasIndex("CounterAccountId");

                    b.HasIndex("CustomerId");

                    // Unique over all vouchers, voided ones included.
                    b.HasIndex("Number")
                        .IsUnique();

                    b.HasIndex("SupplierId");

                    // Supports listing vouchers by date range or in date order.
                    b.HasIndex("VoucherDateUtc");

                    b.ToTable("Vouchers");
                });

            // Permissions are identified by a unique Code of up to 100 characters and grouped by a
            // required Module of up to 64; both limits live in the model only.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Identity.Permission", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Code")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasMaxLength(100);

                    b.Property<global::System.DateTime>("CreatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("CreatedById")
                        .HasColumnType("TEXT");

                    b.Property<string>("DisplayNameAr")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Module")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasMaxLength(64);

                    b.Property<global::System.DateTime?>("UpdatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("UpdatedById")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Unique and case-sensitive under SQLite's default collation, so codes that
                    // differ only in letter case are stored as two permissions.
                    b.HasIndex("Code")
                        .IsUnique();

                    b.ToTable("Permissions");
                });

            // Roles carry soft-delete fields and an IsSystem flag, but no IsActive. A role with
            // any RolePermission or UserRole row can't be hard-deleted, because both join tables
            // use Restrict.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Identity.Role", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("CreatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("CreatedById")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("DeletedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("DeletedById")
                        .HasColumnType("TEXT");

                    b.Property<string>("DisplayNameAr")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasMaxLength(100);

                    b.Property<bool>("IsDeleted")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsSystem")
                        .HasColumnType("INTEGER");

                    // Required, capped at 64 in the model, and unique through the index below.
                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasMaxLength(64);

                    b.Property<global::System.DateTime?>("UpdatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("UpdatedById")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Unique over all rows: a soft-deleted role still holds its name.
                    b.HasIndex("Name")
                        .IsUnique();

                    b.ToTable("Roles");
                });

            // Join table with no Id of its own. The composite key makes each role and permission
            // pairing appear at most once; adding the same pair twice fails on the primary key.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Identity.RolePermission", b =>
                {
                    b.Property<global::System.Guid>("RoleId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("PermissionId")
                        .HasColumnType("TEXT");

                    // Key order puts RoleId first, so the key's own index serves lookups by role;
                    // lookups by permission need the separate index below.
                    b.HasKey("RoleId", "PermissionId");

                    // Serves finding the roles that hold a given permission, and the check made
                    // when a permission is deleted.
                    b.HasIndex("PermissionId");

                    b.ToTable("RolePermissions");
                });

            // Users carry a required PasswordHash and PasswordSalt, a MustChangePassword flag, a
            // nullable LastLoginAtUtc and soft-delete fields. A user with any UserRole row can't
            // be hard-deleted, because of the Restrict relationship below.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Identity.User", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("CreatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("CreatedById")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("DeletedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("DeletedById")
                        .HasColumnType("TEXT");

                    b.Property<string>("DisplayName")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasMaxLength(150);

                    b.Property<bool>("IsActive")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsDeleted")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.DateTime?>("LastLoginAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<bool>("MustChangePassword")
                        .HasColumnType("INTEGER");

                    // PasswordHash and PasswordSalt are both NOT NULL, so a user row can't be
                    // inserted without both values.
                    b.Property<string>("PasswordHash")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("PasswordSalt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("UpdatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("UpdatedById")
                        .HasColumnType("TEXT");

                    // Required, capped at 64 in the model, and unique through the index below.
                    b.Property<string>("UserName")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasMaxLength(64);

                    b.HasKey("Id");

                    // Unique over all rows, soft-deleted users included. SQLite's default BINARY
                    // collation compares case-sensitively, so two user names that differ only in
                    // letter case are both accepted.
                    b.HasIndex("UserName")
                        .IsUnique();

                    b.ToTable("Users");
                });

            // Join table between users and roles with the same shape as RolePermission.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Identity.UserRole", b =>
                {
                    b.Property<global::System.Guid>("UserId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("RoleId")
                        .HasColumnType("TEXT");

                    // Composite key led by UserId: a user can hold a given role only once, and the
                    // key's index serves lookups by user.
                    b.HasKey("UserId", "RoleId");

                    // Serves finding the users that hold a given role, and the check made when a
                    // role is deleted.
                    b.HasIndex("RoleId");

                    b.ToTable("UserRoles");
                });

            // One row per stock change of a product, with QuantityChange and the balance on either
            // side of it. ReferenceType and ReferenceId name the source document as plain columns
            // with no foreign key.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Inventory.InventoryMovement", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // BalanceAfter and BalanceBefore are stored as given; the database doesn't
                    // recompute them or compare them with Product.CurrentQuantity.
                    b.Property<decimal>("BalanceAfter")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<decimal>("BalanceBefore")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("CreatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("CreatedById")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("MovementDateUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Notes")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("ProductId")
                        .HasColumnType("TEXT");

                    // Four decimal places, so a change can be fractional, e.g. -0.2500.
                    b.Property<decimal>("QuantityChange")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    // Nullable, unlike the ReferenceId on account entries, so a movement may name
                    // no source row at all, while ReferenceType below stays required.
                    b.Property<global::System.Guid?>("ReferenceId")
                        .HasColumnType("TEXT");

                    b.Property<string>("ReferenceType")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("Type")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.DateTime?>("UpdatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("UpdatedById")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Led by ProductId, then MovementDateUtc: serves one product's history in date
                    // order or within a date range.
                    b.HasIndex("ProductId", "MovementDateUtc");

                    // Led by ReferenceType, then ReferenceId: serves finding every movement raised
                    // by one source document of a given type.
                    b.HasIndex("ReferenceType", "ReferenceId");

                    b.ToTable("InventoryMovements");
                });

            // Customers carry contact and address fields, tax and registration identifiers, money
            // balances and a loyalty point count. Vouchers, loyalty entries and invoices reference
            // customers with Restrict, so a customer with any of those rows can't be hard-deleted.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Partners.Customer", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Address")
                        .HasColumnType("TEXT");

                    b.Property<string>("Building")
                        .HasColumnType("TEXT");

                    b.Property<string>("City")
                        .HasColumnType("TEXT");

                    b.Property<string>("CommercialRegistration")
                        .HasColumnType("TEXT");

                    // Country is the only required address field; every other address column may
                    // be null.
                    b.Property<string>("Country")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("CreatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("CreatedById")
                        .HasColumnType("TEXT");

                    // CreditLimit, CurrentBalance and OpeningBalance are stored as given; the
                    // database doesn't relate them to each other.
                    b.Property<decimal>("CreditLimit")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<decimal>("CurrentBalance")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("DeletedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("DeletedById")
                        .HasColumnType("TEXT");

                    b.Property<string>("District")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsActive")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsDeleted")
                        .HasColumnType("INTEGER");

                    // A 32-bit INTEGER, so point counts are whole numbers.
                    b.Property<int>("LoyaltyPoints")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Mobile")
                        .HasColumnType("TEXT");

                    // Required and capped at 200 in the model, and indexed without uniqueness, so
                    // two customers may share a name.
                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasMaxLength(200);

                    b.Property<string>("NameEn")
                        .HasColumnType("TEXT");

                    b.Property<string>("Notes")
                        .HasColumnType("TEXT");

                    // Required, capped at 20 in the model, and unique over all rows, soft-deleted
                    // customers included.
                    b.Property<string>("Number")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasMaxLength(20);

                    b.Property<decimal>("OpeningBalance")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<string>("OtherId")
                        .HasColumnType("TEXT");

                    b.Property<string>("OtherIdType")
                        .HasColumnType("TEXT");

                    b.Property<string>("PostalCode")
                        .HasColumnType("TEXT");

                    b.Property<string>("Street")
                        .HasColumnType("TEXT");

                    b.Property<string>("TaxNumber")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("UpdatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("UpdatedById")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Indexed but not unique, so two customers may share a mobile number.
                    b.HasIndex("Mobile");

                    b.HasIndex("Name");

                    // Unique: a second customer with the same Number is rejected.
                    b.HasIndex("Number")
                        .IsUnique();

                    b.ToTable("Customers");
                });

            // A loyalty entry records points and the running BalanceAfter for one required
            // customer, tagged with a Kind and a ReferenceId. Points and BalanceAfter are whole
            // numbers, stored as given.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Partners.LoyaltyEntry", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<int>("BalanceAfter")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.DateTime>("CreatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("CreatedById")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("CustomerId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // Required text; together with ReferenceId it forms the unique index below.
                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("Points")
                        .HasColumnType("INTEGER");

                    // A non-nullable Guid with no relationship, so it can name any source row but
                    // can never be left empty as null.
                    b.Property<global::System.Guid>("ReferenceId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("UpdatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("UpdatedById")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Led by CustomerId, then CreatedAtUtc: serves one customer's point history in
                    // time order.
                    b.HasIndex("CustomerId", "CreatedAtUtc");

                    // At most one entry per reference and kind: a row for reference R with kind K
                    // is rejected if one with R and K already exists, while R with a different
                    // kind is accepted. Writing the same entry twice therefore fails instead of
                    // doubling the points.
                    b.HasIndex("ReferenceId", "Kind")
                        .IsUnique();

                    b.ToTable("LoyaltyEntries");
                });

            // Suppliers have the same contact, address and balance columns as customers, without a
            // credit limit or loyalty points. Vouchers and purchase invoices reference suppliers
            // with Restrict, so a supplier with any of them can't be hard-deleted.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Partners.Supplier", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Address")
                        .HasColumnType("TEXT");

                    b.Property<string>("Building")
                        .HasColumnType("TEXT");

                    b.Property<string>("City")
                        .HasColumnType("TEXT");

                    b.Property<string>("CommercialRegistration")
                        .HasColumnType("TEXT");

                    // Required, as on customers; the other address fields may be null.
                    b.Property<string>("Country")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("CreatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("CreatedById")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("CurrentBalance")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("DeletedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("DeletedById")
                        .HasColumnType("TEXT");

                    b.Property<string>("District")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsActive")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsDeleted")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Mobile")
                        .HasColumnType("TEXT");

                    // Required, capped at 200 in the model, and indexed without uniqueness.
                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasMaxLength(200);

                    b.Property<string>("NameEn")
                        .HasColumnType("TEXT");

                    b.Property<string>("Notes")
                        .HasColumnType("TEXT");

                    // Required, capped at 20 in the model, and unique through the index below.
                    b.Property<string>("Number")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasMaxLength(20);

                    b.Property<decimal>("OpeningBalance")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<string>("OtherId")
                        .HasColumnType("TEXT");

                    b.Property<string>("OtherIdType")
                        .HasColumnType("TEXT");

                    b.Property<string>("PostalCode")
                        .HasColumnType("TEXT");

                    b.Property<string>("Street")
                        .HasColumnType("TEXT");

                    b.Property<string>("TaxNumber")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("UpdatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("UpdatedById")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Indexed but not unique, so suppliers may share a mobile number.
                    b.HasIndex("Mobile");

                    b.HasIndex("Name");

                    // Unique over all rows, soft-deleted suppliers included.
                    b.HasIndex("Number")
                        .IsUnique();

                    b.ToTable("Suppliers");
                });

            // A purchase invoice holds totals for one required supplier; its lines live in
            // PurchaseInvoiceLines and reach it through the Lines collection. The totals are
            // stored values and the database doesn't recompute them from the lines.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Purchases.PurchaseInvoice", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("CreatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("CreatedById")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("DiscountTotal")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<decimal>("DueTotal")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<decimal>("GrandTotal")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("InvoiceDateUtc")
                        .HasColumnType("TEXT");

                    // Required and unique through the index below; no length is recorded.
                    b.Property<string>("InvoiceNumber")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Notes")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("PaidTotal")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Subtotal")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("SupplierId")
                        .HasColumnType("TEXT");

                    // Optional and not indexed, so two purchases may carry the same supplier-side
                    // number; only InvoiceNumber is unique.
                    b.Property<string>("SupplierInvoiceNumber")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("TaxTotal")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("UpdatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("UpdatedById")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Supports listing purchases by date range or in date order.
                    b.HasIndex("InvoiceDateUtc");

                    b.HasIndex("InvoiceNumber")
                        .IsUnique();

                    // Serves finding a supplier's purchases and the check made when a supplier is
                    // deleted.
                    b.HasIndex("SupplierId");

                    b.ToTable("PurchaseInvoices");
                });

            // Each line stores a ProductId plus its own copy of ProductName, together with
            // quantity, price, discount, tax rate and amounts at four decimal places. A line needs
            // an existing product and an existing purchase invoice.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Purchases.PurchaseInvoiceLine", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("CreatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("CreatedById")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("DiscountAmount")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<decimal>("LineTotal")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("ProductId")
                        .HasColumnType("TEXT");

                    // Required, and kept on the line beside ProductId, so the line holds its own
                    // copy of the name.
                    b.Property<string>("ProductName")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("PurchaseInvoiceId")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Quantity")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<decimal>("TaxAmount")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    // Non-nullable here, unlike the nullable TaxRate on products, so every line
                    // must carry a rate, zero included.
                    b.Property<decimal>("TaxRate")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<decimal>("UnitPrice")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("UpdatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("UpdatedById")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Serves finding every purchase line for a product and the check made when a
                    // product is deleted.
                    b.HasIndex("ProductId");

                    // Serves loading one invoice's lines.
                    b.HasIndex("PurchaseInvoiceId");

                    b.ToTable("PurchaseInvoiceLines");
                });

            // Keyed by a caller-supplied string Key of up to 200 characters. Inserting an alert
            // whose Key already exists fails on the primary key rather than adding a second row,
            // so the Key decides when two alerts count as one. Alerts carry no CreatedById or
            // UpdatedById.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Sales.FiscalAlert", b =>
                {
                    b.Property<string>("Key")
                        .HasColumnType("TEXT")
                        .HasMaxLength(200);

                    b.Property<global::System.DateTime>("CreatedAtUtc")
                        .HasColumnType("TEXT");

                    // Level, Message and Telegram are all required text.
                    b.Property<string>("Level")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Message")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("Notified")
                        .HasColumnType("INTEGER");

                    // Null until a resolution time is written; nothing in the schema sets it.
                    b.Property<global::System.DateTime?>("ResolvedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Telegram")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Key");

                    // Supports finding alerts by resolution time, including those where it is
                    // still null, since SQLite can use an index for IS NULL.
                    b.HasIndex("ResolvedAtUtc");

                    b.ToTable("FiscalAlerts");
                });

            // Links a rejected fiscal document to the document that replaces it and to the first
            // document of the chain, numbering each correction with Attempt. The three document
            // ids have no relationship configured, so only the unique indexes below constrain
            // them.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Sales.FiscalCorrection", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<int>("Attempt")
                        .HasColumnType("INTEGER");

                    // Required JSON text; the database doesn't check its content.
                    b.Property<string>("AuthorityIssuesJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Category")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("CreatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Reason")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("RejectedDocumentId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("ReplacementDocumentId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("RootDocumentId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("UserId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Each rejected document can appear in at most one correction row.
                    b.HasIndex("RejectedDocumentId")
                        .IsUnique();

                    // Each replacement document can stand in for at most one rejected document.
                    b.HasIndex("ReplacementDocumentId")
                        .IsUnique();

                    // Within one chain, attempt numbers can't repeat: root R with attempts 1 and 2
                    // is accepted, while a second row for R with attempt 2 is rejected.
                    b.HasIndex("RootDocumentId", "Attempt")
                        .IsUnique();

                    b.ToTable("FiscalCorrections");
                });

            // A fiscal document holds one submission of a sales document to the tax authority: the
            // XML at each stage, hashes, a QR payload, JSON snapshots of the receipt and seller,
            // retry fields and the id of the sales document it covers. Only SalesInvoiceId is a
            // foreign key; the credit note, debit note and replacement ids are plain columns bound
            // by the filtered unique indexes below.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Sales.FiscalDocument", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // Null until the document is accepted.
                    b.Property<global::System.DateTime?>("AcceptedUtc")
                        .HasColumnType("TEXT");

                    // Non-nullable count of attempts, stored as given.
                    b.Property<int>("Attempts")
                        .HasColumnType("INTEGER");

                    // AuthorityResponseJson, AuthorityXml, SignedXml and UnsignedXml are all
                    // optional, so a document row can exist before any of that text is written.
                    b.Property<string>("AuthorityResponseJson")
                        .HasColumnType("TEXT");

                    b.Property<string>("AuthorityXml")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("CreatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("CreatedById")
                        .HasColumnType("TEXT");

                    // DocumentKind, DocumentNumber, EgsId and Environment are required text.
                    b.Property<string>("DocumentKind")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("DocumentNumber")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("EgsId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Environment")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // A 64-bit counter; uniqueness is per EgsId through the composite index below.
                    b.Property<long>("InvoiceCounter")
                        .HasColumnType("INTEGER");

                    // InvoiceHash and PreviousInvoiceHash are both optional text.
                    b.Property<string>("InvoiceHash")
                        .HasColumnType("TEXT");

                    // InvoiceType and State are plain INTEGER columns with no check constraint.
                    b.Property<int>("InvoiceType")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.DateTime?>("NextAttemptUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("PreviousInvoiceHash")
                        .HasColumnType("TEXT");

                    // Required, so a QR payload must exist when the row is inserted.
                    b.Property<string>("QrPayload")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // ReceiptSnapshotJson and SellerSnapshotJson are required, so both snapshots
                    // are written with the row.
                    b.Property<string>("ReceiptSnapshotJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // Nullable, no relationship; when set it must be unique through the filtered
                    // index below.
                    b.Property<global::System.Guid?>("ReplacesDocumentId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("ReportByUtc")
                        .HasColumnType("TEXT");

                    // SalesCreditNoteId and SalesDebitNoteId are nullable with no relationship;
                    // the filtered indexes below decide which rows they make unique.
                    b.Property<global::System.Guid?>("SalesCreditNoteId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("SalesDebitNoteId")
                        .HasColumnType("TEXT");

                    // Required foreign key to SalesInvoice, so every fiscal document, credit or
                    // debit ones included, must name an existing invoice.
                    b.Property<global::System.Guid>("SalesInvoiceId")
                        .HasColumnType("TEXT");

                    b.Property<string>("SellerSnapshotJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("SignedXml")
                        .HasColumnType("TEXT");

                    // Required text stored beside the snapshots; the database doesn't check it
                    // against their content.
                    b.Property<string>("SnapshotSha256")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("State")
                        .HasColumnType("INTEGER");

                    b.Property<string>("UnsignedXml")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("UpdatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("UpdatedById")
                        .HasColumnType("TEXT");

                    // No value generation, unlike Id, so the caller must set Uuid. Two rows left
                    // at Guid.Empty would collide on the unique index below.
                    b.Property<global::System.Guid>("Uuid")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // A document can be replaced at most once. The filter keeps rows that replace
                    // nothing out of the index, so only non-null values must be unique.
                    b.HasIndex("ReplacesDocumentId")
                        .IsUnique()
                        .HasFilter("\"ReplacesDocumentId\" IS NOT NULL");

                    // At most one non-replacement document per credit note. Replacement rows for
                    // the same credit note are left out by the ReplacesDocumentId IS NULL term, so
                    // a correction doesn't collide with the document it replaces.
                    b.HasIndex("SalesCreditNoteId")
                        .IsUnique()
                        .HasFilter("\"SalesCreditNoteId\" IS NOT NULL AND \"ReplacesDocumentId\" IS NULL");

                    // Same rule for debit notes: one non-replacement document per debit note,
                    // replacement rows left out.
                    b.HasIndex("SalesDebitNoteId")
                        .IsUnique()
                        .HasFilter("\"SalesDebitNoteId\" IS NOT NULL AND \"ReplacesDocumentId\" IS NULL");

                    // Covers only plain invoice documents, rows with no credit note, no debit note
                    // and no replacement link, allowing one per invoice. Trace: invoice S gets D1,
                    // which is indexed; credit note C on S gives D2 with SalesCreditNoteId C, left
                    // out, so S may appear again; D3 replacing D1 has ReplacesDocumentId D1, also
                    // left out. A second plain D4 for S is rejected.
                    b.HasIndex("SalesInvoiceId")
                        .IsUnique()
                        .HasFilter("\"SalesCreditNoteId\" IS NULL AND \"SalesDebitNoteId\" IS NULL AND \"ReplacesDocumentId\" IS NULL");

                    // Unique across all fiscal documents, whatever their kind.
                    b.HasIndex("Uuid")
                        .IsUnique();

                    // No two documents may share a counter under the same EgsId: (E, 5) and (E, 6)
                    // coexist, a second (E, 5) is rejected, and (F, 5) is accepted.
                    b.HasIndex("EgsId", "InvoiceCounter")
                        .IsUnique();

                    // Led by State, then NextAttemptUtc: serves equality on State with a range or
                    // order on NextAttemptUtc. A query on NextAttemptUtc alone can't use it.
                    b.HasIndex("State", "NextAttemptUtc");

                    b.ToTable("FiscalDocuments");
                });

            // One row per logged call for a fiscal document, with an Action, an HttpStatus and a
            // required ResponseJson. A fiscal document with any attempt row can't be hard-deleted,
            // because of the Restrict relationship below.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Sales.FiscalSubmissionAttempt", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Action")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("CreatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("CreatedById")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("FiscalDocumentId")
                        .HasColumnType("TEXT");

                    b.Property<int>("HttpStatus")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ResponseJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("UpdatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("UpdatedById")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Serves loading one document's attempts and the check made when a document is
                    // deleted.
                    b.HasIndex("FiscalDocumentId");

                    b.ToTable("FiscalSubmissionAttempts");
                });

            // Records a move from one unit id to another, with environment, reason and user.
            // FromUnitId and ToUnitId are required text, not Guids, and have no relationship
            // configured.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Sales.FiscalUnitTransition", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("CreatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Environment")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("FromUnitId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Reason")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("ToUnitId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("UserId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Each unit id may be left at most once: after A to B, a later A to D is
                    // rejected.
                    b.HasIndex("FromUnitId")
                        .IsUnique();

                    // Each unit id may be entered at most once: after A to B, a later D to B is
                    // rejected, while B to C is accepted.
                    b.HasIndex("ToUnitId")
                        .IsUnique();

                    b.ToTable("FiscalUnitTransitions");
                });

            // A purchase request keeps its lines as one required JSON text column rather than
            // child rows, so the database can't check the products or quantities inside.
            // ConvertedPurchaseId and SupplierId are nullable Guids with no relationship
            // configured.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Sales.PurchaseRequest", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("ConvertedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("ConvertedPurchaseId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("CreatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("CreatedById")
                        .HasColumnType("TEXT");

                    // Totals here record precision 18,2, e.g. 123.45, while invoices record 18,4;
                    // SQLite stores both as TEXT and enforces neither.
                    b.Property<decimal>("DiscountTotal")
                        .HasPrecision(18, 2)
                        .HasColumnType("TEXT");

                    b.Property<decimal>("GrandTotal")
                        .HasPrecision(18, 2)
                        .HasColumnType("TEXT");

                    b.Property<string>("LinesJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Notes")
                        .HasColumnType("TEXT");

                    b.Property<string>("Number")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // Plain INTEGER with no check constraint, indexed below.
                    b.Property<int>("Status")
                        .HasColumnType("INTEGER");

                    b.Property<decimal>("Subtotal")
                        .HasPrecision(18, 2)
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("SupplierId")
                        .HasColumnType("TEXT");

                    b.Property<string>("SupplierName")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("TaxTotal")
                        .HasPrecision(18, 2)
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("UpdatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("UpdatedById")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Unique: two requests can't share a Number.
                    b.HasIndex("Number")
                        .IsUnique();

                    // Serves finding requests by status.
                    b.HasIndex("Status");

                    b.ToTable("PurchaseRequests");
                });

            // A credit note belongs to one required sales invoice and records totals, refund
            // amounts, loyalty point adjustments and a receipt snapshot. Refund payments are kept
            // as JSON text rather than rows, and its lines live in SalesCreditNoteLines.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Sales.SalesCreditNote", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // Nullable with no relationship, so a credit note may name no cash shift,
                    // unlike the required CashShiftId on debit notes.
                    b.Property<global::System.Guid?>("CashShiftId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("CreatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("CreatedById")
                        .HasColumnType("TEXT");

                    // DueReduction and RefundTotal have no precision recorded; both are stored as
                    // TEXT like other decimals.
                    b.Property<decimal>("DueReduction")
                        .HasColumnType("TEXT");

                    // EarnedPointsReversed and RedeemedPointsRestored are whole-number counts
                    // stored as given.
                    b.Property<int>("EarnedPointsReversed")
                        .HasColumnType("INTEGER");

                    b.Property<decimal>("GrandTotal")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<decimal>("NetTotal")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<string>("Number")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // Reason, ReceiptJson and RefundPaymentsJson are all required.
                    b.Property<string>("Reason")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("ReceiptJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("RedeemedPointsRestored")
                        .HasColumnType("INTEGER");

                    b.Property<string>("RefundPaymentsJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<decimal>("RefundTotal")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("SalesInvoiceId")
                        .HasColumnType("TEXT");

                    // Nullable with no relationship; uniqueness comes from the filtered index
                    // below.
                    b.Property<global::System.Guid?>("SourceDebitNoteId")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("TaxTotal")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("UpdatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("UpdatedById")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Unique: two credit notes can't share a Number.
                    b.HasIndex("Number")
                        .IsUnique();

                    // Not unique, so one invoice may have several credit notes.
                    b.HasIndex("SalesInvoiceId");

                    // A debit note can be the source of at most one credit note. Credit notes with
                    // no source are left out by the filter, so any number of them may exist.
                    b.HasIndex("SourceDebitNoteId")
                        .IsUnique()
                        .HasFilter("\"SourceDebitNoteId\" IS NOT NULL");

                    b.ToTable("SalesCreditNotes");
                });

            // Each line returns a Quantity of one source invoice line, with its own net and tax
            // amounts. It needs an existing credit note; SourceLineId has no relationship
            // configured.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Sales.SalesCreditNoteLine", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("CreatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("CreatedById")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("CreditNoteId")
                        .HasColumnType("TEXT");

                    // NetAmount, Quantity and TaxAmount are stored as given at four decimal
                    // places; the database doesn't check them against the source line.
                    b.Property<decimal>("NetAmount")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Quantity")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("SourceLineId")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("TaxAmount")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("UpdatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("UpdatedById")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Serves loading one credit note's lines.
                    b.HasIndex("CreditNoteId");

                    // Not unique, so several credit note lines may draw on the same source line.
                    b.HasIndex("SourceLineId");

                    b.ToTable("SalesCreditNoteLines");
                });

            // A debit note belongs to one required sales invoice and records totals, payments and
            // adjustments as JSON, a receipt snapshot with ReceiptSha256, and a RequestHash.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Sales.SalesDebitNote", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // AdjustmentsJson, PaymentsJson, Reason, ReceiptJson, ReceiptSha256 and
                    // RequestHash are all required text.
                    b.Property<string>("AdjustmentsJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // A non-nullable Guid with no relationship, so every debit note must name a
                    // shift id, but the database doesn't check that it exists.
                    b.Property<global::System.Guid>("CashShiftId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("CreatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("CreatedById")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("DueTotal")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<decimal>("GrandTotal")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<decimal>("NetTotal")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<string>("Number")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<decimal>("PaidTotal")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<string>("PaymentsJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Reason")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("ReceiptJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("ReceiptSha256")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("RequestHash")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("SalesInvoiceId")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("TaxTotal")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("UpdatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("UpdatedById")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Unique: two debit notes can't share a Number.
                    b.HasIndex("Number")
                        .IsUnique();

                    // Not unique, so one invoice may have several debit notes.
                    b.HasIndex("SalesInvoiceId");

                    b.ToTable("SalesDebitNotes");
                });

            // A sales invoice holds totals, loyalty fields, order details and an optional
            // customer. Its lines and payments live in their own tables and reach it through the
            // Lines and Payments collections; credit notes, debit notes and fiscal documents point
            // at it with Restrict, so an invoice with any of them can't be hard-deleted.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Sales.SalesInvoice", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // Nullable with no relationship, so an invoice may name no shift.
                    b.Property<global::System.Guid?>("CashShiftId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("CreatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("CreatedById")
                        .HasColumnType("TEXT");

                    // Nullable foreign key to Customer, wired in the relationship pass: null is
                    // accepted, and a non-null value must match an existing customer.
                    b.Property<global::System.Guid?>("CustomerId")
                        .HasColumnType("TEXT");

                    b.Property<string>("DiningLabel")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("DiscountTotal")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<decimal>("DueTotal")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<decimal>("GrandTotal")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("InvoiceDateUtc")
                        .HasColumnType("TEXT");

                    // Required, capped at 30 in the model, and unique through the index below.
                    b.Property<string>("InvoiceNumber")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasMaxLength(30);

                    b.Property<bool>("IsExport")
                        .HasColumnType("INTEGER");

                    // LoyaltyDiscount has no precision recorded and is stored as TEXT.
                    b.Property<decimal>("LoyaltyDiscount")
                        .HasColumnType("TEXT");

                    b.Property<string>("Notes")
                        .HasColumnType("TEXT");

                    // Nullable int, not unique, so an invoice may have no order number and two
                    // invoices may share one.
                    b.Property<int?>("OrderNumber")
                        .HasColumnType("INTEGER");

                    b.Property<string>("OrderType")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("PaidTotal")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    // PointsEarned and PointsRedeemed are whole-number counts stored as given.
                    b.Property<int>("PointsEarned")
                        .HasColumnType("INTEGER");

                    b.Property<int>("PointsRedeemed")
                        .HasColumnType("INTEGER");

                    // Optional and not indexed, unlike the required RequestHash on debit notes.
                    b.Property<string>("RequestHash")
                        .HasColumnType("TEXT");

                    b.Property<bool>("RevenueExcludesTax")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.Guid?>("SalesEmployeeId")
                        .HasColumnType("TEXT");

                    b.Property<string>("SalesEmployeeName")
                        .HasColumnType("TEXT");

                    // Plain INTEGER with no check constraint.
                    b.Property<int>("Status")
                        .HasColumnType("INTEGER");

                    b.Property<decimal>("Subtotal")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    // Nullable DateTime stored as TEXT; unlike the other date columns its name
                    // carries no Utc suffix.
                    b.Property<global::System.DateTime?>("SupplyDate")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("TaxTotal")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("UpdatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("UpdatedById")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Serves finding a customer's invoices and the check made when a customer is
                    // deleted.
                    b.HasIndex("CustomerId");

                    // Supports listing invoices by date range or in date order.
                    b.HasIndex("InvoiceDateUtc");

                    // Unique: two invoices can't share an InvoiceNumber.
                    b.HasIndex("InvoiceNumber")
                        .IsUnique();

                    b.ToTable("SalesInvoices");
                });

            // Each line stores a ProductId plus its own copies of product name, category, unit
            // code, cost, tax fields and promotion data, so the line keeps these values apart from
            // the product row. It needs an existing product and an existing invoice.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Sales.SalesInvoiceLine", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // A non-nullable Guid with no relationship, so the database doesn't check that
                    // the category exists.
                    b.Property<global::System.Guid>("CategoryId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("CreatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("CreatedById")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("DiscountAmount")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<string>("LineNote")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("LineTotal")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    // ModifierUnitPrice and PromotionDiscount have no precision recorded and are
                    // stored as TEXT.
                    b.Property<decimal>("ModifierUnitPrice")
                        .HasColumnType("TEXT");

                    // Required, so a line with no modifiers still has to store some JSON text.
                    b.Property<string>("ModifiersJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("ProductId")
                        .HasColumnType("TEXT");

                    b.Property<string>("ProductName")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("ProductNameEn")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("PromotionDiscount")
                        .HasColumnType("TEXT");

                    b.Property<string>("PromotionName")
                        .HasColumnType("TEXT");

                    // Four decimal places, so a line can sell a fractional quantity such as
                    // 1.2500.
                    b.Property<decimal>("Quantity")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("SalesInvoiceId")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("TaxAmount")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<string>("TaxCategory")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("TaxRate")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<string>("TaxReasonCode")
                        .HasColumnType("TEXT");

                    b.Property<string>("TaxReasonText")
                        .HasColumnType("TEXT");

                    b.Property<string>("UnitCode")
                        .HasColumnType("TEXT");

                    // The unit cost stored on the line, kept apart from the product's current
                    // Cost.
                    b.Property<decimal>("UnitCost")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<decimal>("UnitPrice")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("UpdatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("UpdatedById")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Serves finding every sale line for a product and the check made when a
                    // product is deleted.
                    b.HasIndex("ProductId");

                    // Serves loading one invoice's lines.
                    b.HasIndex("SalesInvoiceId");

                    b.ToTable("SalesInvoiceLines");
                });

            // A payment records an Amount and a Method against one required sales invoice, with
            // optional Reference text.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Sales.SalesPayment", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Amount")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("CreatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("CreatedById")
                        .HasColumnType("TEXT");

                    // Plain INTEGER with no check constraint.
                    b.Property<int>("Method")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Reference")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("SalesInvoiceId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("UpdatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("UpdatedById")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Not unique, so one invoice may have several payments.
                    b.HasIndex("SalesInvoiceId");

                    b.ToTable("SalesPayments");
                });

            // A quote has the same shape as a purchase request: lines as one required JSON text
            // column, totals at precision 18,2, and nullable conversion and customer ids with no
            // relationship configured.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Sales.SalesQuote", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("ConvertedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("ConvertedInvoiceId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("CreatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("CreatedById")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("CustomerId")
                        .HasColumnType("TEXT");

                    b.Property<string>("CustomerName")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("DiscountTotal")
                        .HasPrecision(18, 2)
                        .HasColumnType("TEXT");

                    // Precision 18,2 here, as on purchase requests; SQLite enforces neither
                    // precision.
                    b.Property<decimal>("GrandTotal")
                        .HasPrecision(18, 2)
                        .HasColumnType("TEXT");

                    b.Property<string>("LinesJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Notes")
                        .HasColumnType("TEXT");

                    b.Property<string>("Number")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("Status")
                        .HasColumnType("INTEGER");

                    b.Property<decimal>("Subtotal")
                        .HasPrecision(18, 2)
                        .HasColumnType("TEXT");

                    b.Property<decimal>("TaxTotal")
                        .HasPrecision(18, 2)
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("UpdatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("UpdatedById")
                        .HasColumnType("TEXT");

                    // Nullable, so a quote may have no expiry date.
                    b.Property<global::System.DateTime?>("ValidUntilUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Unique: two quotes can't share a Number.
                    b.HasIndex("Number")
                        .IsUnique();

                    // Serves finding quotes by status.
                    b.HasIndex("Status");

                    b.ToTable("SalesQuotes");
                });

            // Key and Value settings. Key is required, capped at 100 in the model, and unique;
            // Value is required text.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Settings.AppSetting", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("CreatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("CreatedById")
                        .HasColumnType("TEXT");

                    b.Property<string>("DescriptionAr")
                        .HasColumnType("TEXT");

                    b.Property<string>("Key")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasMaxLength(100);

                    b.Property<global::System.DateTime?>("UpdatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("UpdatedById")
                        .HasColumnType("TEXT");

                    b.Property<string>("Value")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Unique and case-sensitive under SQLite's default collation, so keys that
                    // differ only in letter case are two settings.
                    b.HasIndex("Key")
                        .IsUnique();

                    b.ToTable("AppSettings");
                });

            // Per-device display settings, one row per DeviceId through the unique index below.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Settings.DeviceSetting", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("CreatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("CreatedById")
                        .HasColumnType("TEXT");

                    b.Property<string>("DeviceId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("PosFullScreen")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ProductCardSize")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("TouchButtonSize")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("TouchModeEnabled")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.DateTime?>("UpdatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("UpdatedById")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Unique: a second row for the same DeviceId is rejected.
                    b.HasIndex("DeviceId")
                        .IsUnique();

                    b.ToTable("DeviceSettings");
                });

            // Shortcuts map a unique ActionCode to a Gesture within a Scope, with an IsEnabled
            // flag.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Settings.KeyboardShortcut", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("ActionCode")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasMaxLength(100);

                    b.Property<global::System.DateTime>("CreatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("CreatedById")
                        .HasColumnType("TEXT");

                    b.Property<string>("DisplayNameAr")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // Required and capped at 50 in the model, but not unique, so the database
                    // doesn't stop two actions from having the same Gesture.
                    b.Property<string>("Gesture")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasMaxLength(50);

                    b.Property<bool>("IsEnabled")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Scope")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasMaxLength(50);

                    b.Property<global::System.DateTime?>("UpdatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("UpdatedById")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Unique: each action code has at most one shortcut row.
                    b.HasIndex("ActionCode")
                        .IsUnique();

                    b.ToTable("KeyboardShortcuts");
                });

            // A cash shift belongs to a user and an account and records opening cash, sales,
            // purchases, expenses, receipts and payments, expected and actual amounts per payment
            // kind with their differences, and reconciliation fields. Every money field is stored
            // as given; the database doesn't compute differences or expected amounts.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Shifts.CashShift", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // A non-nullable Guid with no relationship, so the database doesn't check that
                    // the account exists.
                    b.Property<global::System.Guid>("AccountId")
                        .HasColumnType("TEXT");

                    // Optional JSON text; the database doesn't check its content.
                    b.Property<string>("AccountReconciliationJson")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("ActualCard")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<decimal>("ActualCash")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<decimal>("ActualTransfer")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<decimal>("CardDifference")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<decimal>("CardSales")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<decimal>("CashPurchases")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<decimal>("CashSales")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    // Null while no close time is written.
                    b.Property<global::System.DateTime?>("ClosedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("CreatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("CreatedById")
                        .HasColumnType("TEXT");

                    // Difference, CardDifference and TransferDifference are stored values, not
                    // derived in the database.
                    b.Property<decimal>("Difference")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<decimal>("ExpectedCard")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<decimal>("ExpectedCash")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<decimal>("ExpectedTransfer")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Expenses")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsReconciled")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Notes")
                        .HasColumnType("TEXT");

                    // Required and unique through the index below.
                    b.Property<string>("Number")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("OpenedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("OpeningCash")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    // Plain INTEGER stored on the shift; nothing in the schema increments it.
                    b.Property<int>("OrderSequence")
                        .HasColumnType("INTEGER");

                    b.Property<decimal>("Payments")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Receipts")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("ReconciledAtUtc")
                        .HasColumnType("TEXT");

                    // ReconciledAtUtc and ReconciledById are both nullable, and ReconciledById has
                    // no relationship configured.
                    b.Property<global::System.Guid?>("ReconciledById")
                        .HasColumnType("TEXT");

                    b.Property<int>("Status")
                        .HasColumnType("INTEGER");

                    b.Property<decimal>("TransferDifference")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<decimal>("TransferSales")
                        .HasPrecision(18, 4)
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("UpdatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("UpdatedById")
                        .HasColumnType("TEXT");

                    // A non-nullable Guid with no relationship, so every shift names a user id,
                    // but the database doesn't check that it exists.
                    b.Property<global::System.Guid>("UserId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Unique: two shifts can't share a Number.
                    b.HasIndex("Number")
                        .IsUnique();

                    // Supports listing shifts by opening time.
                    b.HasIndex("OpenedAtUtc");

                    // Led by UserId, then Status: serves finding one user's shifts in a given
                    // status. It is not unique, so the database allows several shifts with the
                    // same user and status.
                    b.HasIndex("UserId", "Status");

                    b.ToTable("CashShifts");
                });

            // Second pass: foreign keys. Both relationships are required and use Restrict, so a
            // product always points at an existing category and unit, and deleting a category or
            // unit that still has products fails instead of removing them.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Catalog.Product", b =>
                {
                    // WithMany("Products") names the collection on Category that this relationship
                    // fills; the third pass declares that navigation.
                    b.HasOne("SELVOBEX.POS.Domain.Catalog.Category", "Category")
                        .WithMany("Products")
                        .HasForeignKey("CategoryId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    // Same rule for units: a unit referenced by any product can't be deleted.
                    b.HasOne("SELVOBEX.POS.Domain.Catalog.Unit", "Unit")
                        .WithMany("Products")
                        .HasForeignKey("UnitId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("Category");

                    b.Navigation("Unit");
                });

            // WithMany() with no name: Product has no collection of modifiers, so modifiers are
            // reached from this side or by query. Restrict means a product with modifiers can't be
            // hard-deleted.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Catalog.ProductModifier", b =>
                {
                    b.HasOne("SELVOBEX.POS.Domain.Catalog.Product", "Product")
                        .WithMany()
                        .HasForeignKey("ProductId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("Product");
                });

            // An account with any entries can't be hard-deleted; entries are reached from this
            // side only, since WithMany() names no collection.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Finance.AccountEntry", b =>
                {
                    b.HasOne("SELVOBEX.POS.Domain.Finance.FinancialAccount", "Account")
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("Account");
                });

            // Two separate required relationships to FinancialAccount, one per end, each with its
            // own navigation, so EF Core can tell FromAccount and ToAccount apart.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Finance.AccountTransfer", b =>
                {
                    b.HasOne("SELVOBEX.POS.Domain.Finance.FinancialAccount", "FromAccount")
                        .WithMany()
                        .HasForeignKey("FromAccountId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    // Restrict on both ends: an account that appears on either side of any
                    // transfer can't be hard-deleted.
                    b.HasOne("SELVOBEX.POS.Domain.Finance.FinancialAccount", "ToAccount")
                        .WithMany()
                        .HasForeignKey("ToAccountId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("FromAccount");

                    b.Navigation("ToAccount");
                });

            // The required account follows the Restrict rule used throughout; the three
            // relationships after it are optional.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Finance.Voucher", b =>
                {
                    b.HasOne("SELVOBEX.POS.Domain.Finance.FinancialAccount", "Account")
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    // No IsRequired and a nullable key, so a null CounterAccountId is accepted,
                    // while a non-null one must match an existing account.
                    b.HasOne("SELVOBEX.POS.Domain.Finance.FinancialAccount", "CounterAccount")
                        .WithMany()
                        .HasForeignKey("CounterAccountId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict);

                    // Optional link to a customer: null is accepted, and a customer named by any
                    // voucher can't be deleted.
                    b.HasOne("SELVOBEX.POS.Domain.Partners.Customer", "Customer")
                        .WithMany()
                        .HasForeignKey("CustomerId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict);

                    // Optional link to a supplier with the same rules as the customer link.
                    b.HasOne("SELVOBEX.POS.Domain.Partners.Supplier", "Supplier")
                        .WithMany()
                        .HasForeignKey("SupplierId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict);

                    b.Navigation("Account");

                    b.Navigation("CounterAccount");

                    b.Navigation("Customer");

                    b.Navigation("Supplier");
                });

            // Restrict on both ends: a role or permission that still has pairings can't be
            // deleted, so its RolePermission rows must be removed first.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Identity.RolePermission", b =>
                {
                    // WithMany("RolePermissions") names the collection on Permission that holds
                    // its pairings.
                    b.HasOne("SELVOBEX.POS.Domain.Identity.Permission", "Permission")
                        .WithMany("RolePermissions")
                        .HasForeignKey("PermissionId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    // WithMany("RolePermissions") names the collection on Role that holds its
                    // pairings.
                    b.HasOne("SELVOBEX.POS.Domain.Identity.Role", "Role")
                        .WithMany("RolePermissions")
                        .HasForeignKey("RoleId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("Permission");

                    b.Navigation("Role");
                });

            // Same rule as RolePermission: UserRole rows must be removed before the role or user
            // they name can be deleted.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Identity.UserRole", b =>
                {
                    b.HasOne("SELVOBEX.POS.Domain.Identity.Role", "Role")
                        .WithMany("UserRoles")
                        .HasForeignKey("RoleId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    // WithMany("UserRoles") names the collection on User that holds its role
                    // links.
                    b.HasOne("SELVOBEX.POS.Domain.Identity.User", "User")
                        .WithMany("UserRoles")
                        .HasForeignKey("UserId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("Role");

                    b.Navigation("User");
                });

            // A product with any movement row can't be hard-deleted; movements are reached from
            // this side only.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Inventory.InventoryMovement", b =>
                {
                    b.HasOne("SELVOBEX.POS.Domain.Catalog.Product", "Product")
                        .WithMany()
                        .HasForeignKey("ProductId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("Product");
                });

            // A customer with any loyalty entry can't be hard-deleted.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Partners.LoyaltyEntry", b =>
                {
                    b.HasOne("SELVOBEX.POS.Domain.Partners.Customer", "Customer")
                        .WithMany()
                        .HasForeignKey("CustomerId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("Customer");
                });

            // A supplier with any purchase invoice can't be hard-deleted.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Purchases.PurchaseInvoice", b =>
                {
                    b.HasOne("SELVOBEX.POS.Domain.Partners.Supplier", "Supplier")
                        .WithMany()
                        .HasForeignKey("SupplierId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("Supplier");
                });

            // Two required relationships: each line needs an existing product and an existing
            // purchase invoice.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Purchases.PurchaseInvoiceLine", b =>
                {
                    b.HasOne("SELVOBEX.POS.Domain.Catalog.Product", "Product")
                        .WithMany()
                        .HasForeignKey("ProductId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    // WithMany("Lines") fills the invoice's Lines collection. Restrict means the
                    // invoice can't be deleted while it has lines, so lines must be removed first.
                    b.HasOne("SELVOBEX.POS.Domain.Purchases.PurchaseInvoice", "PurchaseInvoice")
                        .WithMany("Lines")
                        .HasForeignKey("PurchaseInvoiceId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("Product");

                    b.Navigation("PurchaseInvoice");
                });

            // The only foreign key on fiscal documents. A sales invoice with any fiscal document
            // can't be hard-deleted; the credit note, debit note and replacement ids stay plain
            // columns.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Sales.FiscalDocument", b =>
                {
                    b.HasOne("SELVOBEX.POS.Domain.Sales.SalesInvoice", "SalesInvoice")
                        .WithMany()
                        .HasForeignKey("SalesInvoiceId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("SalesInvoice");
                });

            // A fiscal document with any submission attempt can't be hard-deleted.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Sales.FiscalSubmissionAttempt", b =>
                {
                    b.HasOne("SELVOBEX.POS.Domain.Sales.FiscalDocument", "FiscalDocument")
                        .WithMany()
                        .HasForeignKey("FiscalDocumentId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("FiscalDocument");
                });

            // A sales invoice with any credit note can't be hard-deleted.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Sales.SalesCreditNote", b =>
                {
                    b.HasOne("SELVOBEX.POS.Domain.Sales.SalesInvoice", "SalesInvoice")
                        .WithMany()
                        .HasForeignKey("SalesInvoiceId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("SalesInvoice");
                });

            // WithMany("Lines") fills the credit note's Lines collection; a credit note with lines
            // can't be deleted before them.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Sales.SalesCreditNoteLine", b =>
                {
                    b.HasOne("SELVOBEX.POS.Domain.Sales.SalesCreditNote", "CreditNote")
                        .WithMany("Lines")
                        .HasForeignKey("CreditNoteId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("CreditNote");
                });

            // A sales invoice with any debit note can't be hard-deleted.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Sales.SalesDebitNote", b =>
                {
                    b.HasOne("SELVOBEX.POS.Domain.Sales.SalesInvoice", "SalesInvoice")
                        .WithMany()
                        .HasForeignKey("SalesInvoiceId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("SalesInvoice");
                });

            // Optional customer: null is accepted, and a customer named by any invoice can't be
            // deleted.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Sales.SalesInvoice", b =>
                {
                    b.HasOne("SELVOBEX.POS.Domain.Partners.Customer", "Customer")
                        .WithMany()
                        .HasForeignKey("CustomerId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict);

                    b.Navigation("Customer");
                });

            // Two required relationships: each line needs an existing product and an existing
            // invoice.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Sales.SalesInvoiceLine", b =>
                {
                    b.HasOne("SELVOBEX.POS.Domain.Catalog.Product", "Product")
                        .WithMany()
                        .HasForeignKey("ProductId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    // WithMany("Lines") fills the invoice's Lines collection; lines must be
                    // removed before their invoice.
                    b.HasOne("SELVOBEX.POS.Domain.Sales.SalesInvoice", "SalesInvoice")
                        .WithMany("Lines")
                        .HasForeignKey("SalesInvoiceId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("Product");

                    b.Navigation("SalesInvoice");
                });

            // WithMany("Payments") fills the invoice's Payments collection; payments must be
            // removed before their invoice.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Sales.SalesPayment", b =>
                {
                    b.HasOne("SELVOBEX.POS.Domain.Sales.SalesInvoice", "SalesInvoice")
                        .WithMany("Payments")
                        .HasForeignKey("SalesInvoiceId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("SalesInvoice");
                });

            // Third pass: each block names the collection side of a relationship declared above.
            // Category.Products pairs with WithMany("Products") on Product, so EF Core fills it on
            // load or Include.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Catalog.Category", b =>
                {
                    b.Navigation("Products");
                });

            // Pairs with WithMany("Products") on the Product to Unit relationship.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Catalog.Unit", b =>
                {
                    b.Navigation("Products");
                });

            // Pairs with WithMany("RolePermissions") on the RolePermission to Permission
            // relationship.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Identity.Permission", b =>
                {
                    b.Navigation("RolePermissions");
                });

            // Role holds two collections, one per join table.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Identity.Role", b =>
                {
                    b.Navigation("RolePermissions");

                    b.Navigation("UserRoles");
                });

            // Pairs with WithMany("UserRoles") on the UserRole to User relationship.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Identity.User", b =>
                {
                    b.Navigation("UserRoles");
                });

            // Pairs with WithMany("Lines") on PurchaseInvoiceLine.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Purchases.PurchaseInvoice", b =>
                {
                    b.Navigation("Lines");
                });

            // Pairs with WithMany("Lines") on SalesCreditNoteLine.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Sales.SalesCreditNote", b =>
                {
                    b.Navigation("Lines");
                });

            // SalesInvoice holds two collections: Lines from SalesInvoiceLine and Payments from
            // SalesPayment.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Sales.SalesInvoice", b =>
                {
                    b.Navigation("Lines");

                    b.Navigation("Payments");
                });
        }
    }
}

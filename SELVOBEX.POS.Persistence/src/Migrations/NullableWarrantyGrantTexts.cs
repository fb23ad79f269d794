/*
 * Lets WarrantyGrants.SerialNumber hold null, the serial of a warranty on a line sold without
 * serial numbers, and Provider, ClaimMethod and Terms hold null, as the template they are copied
 * from stores a blank optional text. SQLite cannot alter a column, so EF Core rebuilds
 * WarrantyGrants and copies its rows; the rebuild takes the table as BuildTargetModel describes it
 * after this migration (only that table is described).
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SELVOBEX.POS.Persistence.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20261128090000_NullableWarrantyGrantTexts")]
public partial class NullableWarrantyGrantTexts : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Only nullability changes for each of the four columns. The TEXT type stays the same, so
        // a later Down restores the NOT NULL rule without a type conversion.
        foreach (var column in new[] { "SerialNumber", "Provider", "ClaimMethod", "Terms" })
            migrationBuilder.AlterColumn<string>(
                name: column,
                table: "WarrantyGrants",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Grants without these texts get empty ones back.
        foreach (var column in new[] { "SerialNumber", "Provider", "ClaimMethod", "Terms" })
            migrationBuilder.AlterColumn<string>(
                name: column,
                table: "WarrantyGrants",
                type: "TEXT",
                nullable: false,
                defaultValue: "",
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true);
    }

    /// <inheritdoc />
    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
        // Records the EF Core version this target model was generated with, as a model annotation.
        modelBuilder.HasAnnotation("ProductVersion", "8.0.34");

        // The entity is named by its full type name as a string, and the properties below list
        // every column the table has after this migration.
        modelBuilder.Entity("SELVOBEX.POS.Domain.Catalog.WarrantyGrant", b =>
            {
                // ValueGeneratedOnAdd lets EF Core supply a new Guid key when a grant is added
                // without one. The Guid is stored as TEXT.
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                // No IsRequired call here, so ClaimMethod maps to a nullable column, as do
                // Provider, SerialNumber and Terms, matching what Up does.
                b.Property<string>("ClaimMethod")
                    .HasColumnType("TEXT");

                b.Property<DateTime>("CreatedAtUtc")
                    .HasColumnType("TEXT");

                b.Property<Guid?>("CreatedById")
                    .HasColumnType("TEXT");

                b.Property<DateTime?>("EndsOn")
                    .HasColumnType("TEXT");

                // IsRequired keeps Kind NOT NULL, and Name and NameEn below keep that rule too,
                // since Up leaves them unchanged.
                b.Property<string>("Kind")
                    .IsRequired()
                    .HasColumnType("TEXT");

                // A plain int with no IsRequired call is still NOT NULL, because int cannot hold
                // null.
                b.Property<int>("Months")
                    .HasColumnType("INTEGER");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("NameEn")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<Guid>("ProductId")
                    .HasColumnType("TEXT");

                b.Property<string>("Provider")
                    .HasColumnType("TEXT");

                // The decimal is stored as TEXT, as with other decimals in this schema, so its
                // digits are kept as written rather than rounded to a floating-point value.
                b.Property<decimal>("Quantity")
                    .HasColumnType("TEXT");

                b.Property<Guid>("SaleLineId")
                    .HasColumnType("TEXT");

                b.Property<Guid>("SalesInvoiceId")
                    .HasColumnType("TEXT");

                b.Property<string>("SerialNumber")
                    .HasColumnType("TEXT");

                // The bool is stored as INTEGER, holding 0 or 1.
                b.Property<bool>("ShowOnInvoice")
                    .HasColumnType("INTEGER");

                b.Property<int>("Start")
                    .HasColumnType("INTEGER");

                b.Property<DateTime?>("StartsOn")
                    .HasColumnType("TEXT");

                b.Property<Guid>("TemplateId")
                    .HasColumnType("TEXT");

                b.Property<string>("Terms")
                    .HasColumnType("TEXT");

                b.Property<DateTime?>("UpdatedAtUtc")
                    .HasColumnType("TEXT");

                b.Property<Guid?>("UpdatedById")
                    .HasColumnType("TEXT");

                // Only the primary key is declared for this table. No indexes or relationships are
                // described in this model.
                b.HasKey("Id");

                // Maps the entity to WarrantyGrants, the table that Up and Down alter.
                b.ToTable("WarrantyGrants");
            });
    }
}

/*
 * Lets WarrantyTemplates.NameEn and WarrantyGrants.NameEn hold null, as a template saved without
 * its optional English name stores it. SQLite cannot alter a column, so EF Core rebuilds both
 * tables and copies their rows; the rebuild takes each table as BuildTargetModel describes it
 * after this migration (only these two tables are described).
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SELVOBEX.POS.Persistence.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20261215090000_NullableWarrantyEnglishNames")]
public partial class NullableWarrantyEnglishNames : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Both tables get the same change: NameEn keeps its TEXT type and only gains nullability.
        // On SQLite the provider carries this out as a rebuild of each table, not an in-place
        // alter.
        foreach (var table in new[] { "WarrantyTemplates", "WarrantyGrants" })
            migrationBuilder.AlterColumn<string>(
                name: "NameEn",
                table: table,
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Templates and grants without an English name get an empty one back.
        foreach (var table in new[] { "WarrantyTemplates", "WarrantyGrants" })
            migrationBuilder.AlterColumn<string>(
                name: "NameEn",
                table: table,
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
        // The annotation records the EF Core tooling version that wrote this model. It is metadata
        // and does not change any column.
        modelBuilder.HasAnnotation("ProductVersion", "8.0.34");

        // The rebuilt WarrantyGrants table is created with exactly these properties, so a column
        // of the live table that is not listed here would not be carried over.
        modelBuilder.Entity("SELVOBEX.POS.Domain.Catalog.WarrantyGrant", b =>
            {
                // ValueGeneratedOnAdd on a Guid key means EF Core creates the Id when the entity
                // is added, so SQLite never generates it.
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                // Properties without IsRequired, such as ClaimMethod, Provider, SerialNumber and
                // Terms, stay nullable in the rebuilt table.
                b.Property<string>("ClaimMethod")
                    .HasColumnType("TEXT");

                b.Property<DateTime>("CreatedAtUtc")
                    .HasColumnType("TEXT");

                b.Property<Guid?>("CreatedById")
                    .HasColumnType("TEXT");

                b.Property<DateTime?>("EndsOn")
                    .HasColumnType("TEXT");

                // Kind is required text, so rows copied into the rebuilt table must have a value
                // for it.
                b.Property<string>("Kind")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<int>("Months")
                    .HasColumnType("INTEGER");

                // Name stays required, while NameEn just below no longer carries IsRequired. That
                // difference is the whole change this migration makes.
                b.Property<string>("Name")
                    .IsRequired()
                    .HasColumnType("TEXT");

                // Without IsRequired, NameEn is created as a nullable column, so a grant copied
                // from a template without an English name can store null.
                b.Property<string>("NameEn")
                    .HasColumnType("TEXT");

                // ProductId, SaleLineId, SalesInvoiceId and TemplateId are plain Guid columns.
                // This model declares no relationship or index for them.
                b.Property<Guid>("ProductId")
                    .HasColumnType("TEXT");

                b.Property<string>("Provider")
                    .HasColumnType("TEXT");

                // The decimal Quantity is stored as TEXT by the SQLite provider. The bool and int
                // columns below are stored as INTEGER.
                b.Property<decimal>("Quantity")
                    .HasColumnType("TEXT");

                b.Property<Guid>("SaleLineId")
                    .HasColumnType("TEXT");

                b.Property<Guid>("SalesInvoiceId")
                    .HasColumnType("TEXT");

                b.Property<string>("SerialNumber")
                    .HasColumnType("TEXT");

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

                // Id stays the primary key of the rebuilt table.
                b.HasKey("Id");

                b.ToTable("WarrantyGrants");
            });

        // The template table is rebuilt the same way. It has IsActive and lacks the grant's
        // product, sale, serial and date columns.
        modelBuilder.Entity("SELVOBEX.POS.Domain.Catalog.WarrantyTemplate", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<string>("ClaimMethod")
                    .HasColumnType("TEXT");

                b.Property<DateTime>("CreatedAtUtc")
                    .HasColumnType("TEXT");

                b.Property<Guid?>("CreatedById")
                    .HasColumnType("TEXT");

                b.Property<bool>("IsActive")
                    .HasColumnType("INTEGER");

                b.Property<string>("Kind")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<int>("Months")
                    .HasColumnType("INTEGER");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasColumnType("TEXT");

                // As on grants, NameEn loses IsRequired here, so templates saved without an
                // English name can be stored.
                b.Property<string>("NameEn")
                    .HasColumnType("TEXT");

                b.Property<string>("Provider")
                    .HasColumnType("TEXT");

                b.Property<bool>("ShowOnInvoice")
                    .HasColumnType("INTEGER");

                b.Property<int>("Start")
                    .HasColumnType("INTEGER");

                b.Property<string>("Terms")
                    .HasColumnType("TEXT");

                b.Property<DateTime?>("UpdatedAtUtc")
                    .HasColumnType("TEXT");

                b.Property<Guid?>("UpdatedById")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                // The entity is mapped to the existing table name, so the copied rows land under
                // WarrantyTemplates again.
                b.ToTable("WarrantyTemplates");
            });
    }
}

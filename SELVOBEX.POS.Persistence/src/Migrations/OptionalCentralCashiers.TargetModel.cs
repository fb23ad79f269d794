/*
 * Target model of OptionalCentralCashiers. SQLite cannot add a foreign key to an existing table,
 * so EF Core rebuilds Users for the Users.WarehouseId link; the rebuild copies the Users table as
 * this model describes it after the migration (MaxDiscountPercent comes later), and the
 * warehouse it points to. Only the tables the rebuild needs are described.
 */
using System;
using Microsoft.EntityFrameworkCore;

#nullable disable

namespace SELVOBEX.POS.Persistence.Migrations
{
    public partial class OptionalCentralCashiers
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // The version annotation is metadata only. The tables below decide what the rebuild
            // creates.
            modelBuilder.HasAnnotation("ProductVersion", "8.0.34");

            // Users is rebuilt from this description. Every live column, including the soft-delete
            // and audit columns, has to appear here to survive the row copy.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Identity.User", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("CreatedById")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("DeletedById")
                        .HasColumnType("TEXT");

                    // DisplayName and UserName are required, with maximum lengths of 150 and 64
                    // characters, and those limits carry into the rebuilt table.
                    b.Property<string>("DisplayName")
                        .IsRequired()
                        .HasMaxLength(150)
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsActive")
                        .HasColumnType("INTEGER");

                    // IsDeleted, DeletedAtUtc and DeletedById are the soft-delete columns. They
                    // are listed so that deleted users keep their markers through the rebuild.
                    b.Property<bool>("IsDeleted")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("LastLoginAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<bool>("MustChangePassword")
                        .HasColumnType("INTEGER");

                    // PasswordHash and PasswordSalt are required and are copied unchanged, so
                    // existing logins keep working after the rebuild.
                    b.Property<string>("PasswordHash")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("PasswordSalt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("UpdatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("UpdatedById")
                        .HasColumnType("TEXT");

                    b.Property<string>("UserName")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    // WarehouseId is a nullable Guid, so users that existed before this migration
                    // copy over with no warehouse, and a user never has to have one.
                    b.Property<Guid?>("WarehouseId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // The unique index on UserName has to be described again, or the rebuilt Users
                    // table would lose the rule that user names are unique.
                    b.HasIndex("UserName")
                        .IsUnique();

                    // This index backs the new WarehouseId foreign key.
                    b.HasIndex("WarehouseId");

                    b.ToTable("Users");
                });

            // Warehouse is described because the foreign key below needs its principal table in
            // the model. Its Code is required, limited to 20 characters and unique.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Inventory.Warehouse", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Code")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("CreatedById")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsActive")
                        .HasColumnType("INTEGER");

                    b.Property<string>("NameAr")
                        .IsRequired()
                        .HasMaxLength(150)
                        .HasColumnType("TEXT");

                    b.Property<string>("NameEn")
                        .IsRequired()
                        .HasMaxLength(150)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("UpdatedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("UpdatedById")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("Code")
                        .IsUnique();

                    b.ToTable("Warehouses");
                });

            // The relationship is declared in a separate block after both entities exist. Passing
            // null means neither side has a navigation property. Restrict stops a warehouse from
            // being deleted while any user still refers to it.
            modelBuilder.Entity("SELVOBEX.POS.Domain.Identity.User", b =>
                {
                    b.HasOne("SELVOBEX.POS.Domain.Inventory.Warehouse", null)
                        .WithMany()
                        .HasForeignKey("WarehouseId")
                        .OnDelete(DeleteBehavior.Restrict);
                });
        }
    }
}

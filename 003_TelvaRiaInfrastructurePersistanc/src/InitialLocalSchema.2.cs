using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace TelvaRia.Infrastructure.Persistance.Migrations;

/// <inheritdoc />
public partial class InitialLocalSchema : Migration
{
}

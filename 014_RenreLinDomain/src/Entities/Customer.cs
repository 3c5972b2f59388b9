/*
 * Three minimal entities, Customer, Product and DesktopApp, each adding only a name, empty by
 * default, to the base entity.
 */
using RenreLin.Domain.Common;

namespace RenreLin.Domain.Entities;

public class Customer : BaseEntity
{
    public string Name { get; set; } = string.Empty;
}

public class Product : BaseEntity
{
    public string Name { get; set; } = string.Empty;
}

public class DesktopApp : BaseEntity
{
    public string Name { get; set; } = string.Empty;
}

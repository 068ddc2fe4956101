global using DraveVan.PhoneTile.Layouts.Catalog;
global using DraveVan.PhoneTile.Layouts.Imports;

/*
 * Marks a class whose public static string Xml property holds a recipe table for scanning.
 */
namespace CradleLoader.Crafting;

using System;

[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class CLCraftTableAttribute : Attribute { }

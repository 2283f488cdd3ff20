/*
 * Holds one immutable name/value pair of strings, used as the element type of a plugin's property
 * list. Instances come only from the nested builder, whose Build requires both Name and Value to
 * be non-null. With copies an instance back into a builder so a changed copy can be made.
 * ToString, equality and hashing all work from the property values through Sharpility extensions.
 */
#pragma warning disable CS0108

using System;
using System.Diagnostics.CodeAnalysis;
using Sharpility.Base;
using Sharpility.Extensions;

namespace Calbevex.BELVIZA.DevicePluginService.REST.Models
{
  /// <summary>
  /// Immutable domain class PropertyModel.
  /// </summary>
  /// <remarks>
  /// WARNING: DO NOT MODIFY this file. It is generated.
  /// </remarks>
  public sealed class PropertyModel : IEquatable<PropertyModel>
  {
    public string Name { get; private set; }

    public string Value { get; private set; }

    /// <summary>
    /// Obsolete as an error blocks compiled calls, but reflection can still create an instance with
    /// both fields null.
    /// </summary>
    [Obsolete("Deserializing requires setters", true)]
    public PropertyModel()
    {
    }

    private PropertyModel(string Name, string Value)
    {
      this.Name = Name;
      this.Value = Value;
    }

    public static PropertyModelBuilder Builder()
    {
      return new PropertyModelBuilder();
    }

    public PropertyModelBuilder With()
    {
      return Builder().Name(Name).Value(Value);
    }

    public override string ToString()
    {
      return this.PropertiesToString();
    }

    public override bool Equals(object obj)
    {
      return this.EqualsByProperties(obj);
    }

    public bool Equals(PropertyModel other)
    {
      return Equals((object) other);
    }

    public override int GetHashCode()
    {
      return this.PropertiesHash();
    }

    /// <summary>
    /// Through static object.Equals, two null references compare equal and one null compares
    /// unequal; otherwise the property values are compared.
    /// </summary>
    public static bool operator ==(PropertyModel left, PropertyModel right)
    {
      return Equals(left, right);
    }

    public static bool operator !=(PropertyModel left, PropertyModel right)
    {
      return !Equals(left, right);
    }        


    /// <summary>
    /// Builder class for PropertyModel.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public sealed class PropertyModelBuilder
    {
      private string _Name;
      private string _Value;

      internal PropertyModelBuilder()
      {
        SetupDefaults();
      }

      [SuppressMessage("ReSharper", "RedundantTypeArgumentsOfMethod")]
      private void SetupDefaults()
      {
      }

      public PropertyModelBuilder Name(string value)
      {
        _Name = value;
        return this;
      }

      public PropertyModelBuilder Value(string value)
      {
        _Value = value;
        return this;
      }

      public PropertyModel Build()
      {
        Validate();
        return new PropertyModel(
          _Name,
          _Value);
      }

      /// <summary>
      /// Name is checked before Value, so when both are missing the exception names Name. An empty
      /// string passes both checks, since only null is rejected.
      /// </summary>
      private void Validate()
      {
        if (_Name == null)
        {
          throw new ArgumentException("Name is a required property for PropertyModel and cannot be null");
        }
        if (_Value == null)
        {
          throw new ArgumentException("Value is a required property for PropertyModel and cannot be null");
        }
      }
    }
  }
}

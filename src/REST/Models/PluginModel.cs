/*
 * Describes a device plugin as an immutable Name, a nullable DevType and a list of name/value
 * PropertyModel entries, plus the inherited Message. A nested builder collects the values, either
 * taking a ready list or converting a string-keyed dictionary entry by entry. Build rejects a
 * missing Name or DeviceType. With copies an existing instance back into a builder, and equality
 * and hashing compare property values.
 */
#pragma warning disable CS0108

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Calbevex.BELVIZA.DCCI.Device.Api;
using Sharpility.Base;
using Sharpility.Extensions;

namespace Calbevex.BELVIZA.DevicePluginService.REST.Models
{
  /// <summary>
  /// Immutable domain class PluginModel.
  /// </summary>
  /// <remarks>
  /// WARNING: DO NOT MODIFY this file. It is generated.
  /// </remarks>
  public sealed class PluginModel : BaseResponseModel, IEquatable<PluginModel>
  {
    public string Name { get; private set; }

    public DevType? DeviceType { get; private set; }

    public List<PropertyModel> Properties { get; private set; }

    [Obsolete("Deserializing requires setters", true)]
    public PluginModel() : base(null)
    {
    }

    /// <summary>
    /// Stores the given list reference as is, so the model and whoever built the list share the
    /// same instance.
    /// </summary>
    private PluginModel(string Message, string Name, DevType? DeviceType, List<PropertyModel> Properties) : base(Message)
    {
      this.Name = Name;
      this.DeviceType = DeviceType;
      this.Properties = Properties;
    }

    public static PluginModelBuilder Builder()
    {
      return new PluginModelBuilder();
    }

    public PluginModelBuilder With()
    {
      // Properties is passed as a List, so the list overload is chosen and the same list is reused
      // rather than converted again.
      return Builder().Message(Message).Name(Name).DeviceType(DeviceType).Properties(Properties);
    }

    public override string ToString()
    {
      return this.PropertiesToString();
    }

    public override bool Equals(object obj)
    {
      return this.EqualsByProperties(obj);
    }

    public bool Equals(PluginModel other)
    {
      return Equals((object) other);
    }

    public override int GetHashCode()
    {
      return this.PropertiesHash();
    }

    public static bool operator ==(PluginModel left, PluginModel right)
    {
      return Equals(left, right);
    }

    public static bool operator !=(PluginModel left, PluginModel right)
    {
      return !Equals(left, right);
    }        


    /// <summary>
    /// Builder class for PluginModel.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public sealed class PluginModelBuilder
    {
      private string _Message;
      private string _Name;
      private DevType? _DeviceType;
      private List<PropertyModel> _Properties;

      internal PluginModelBuilder()
      {
        SetupDefaults();
      }

      [SuppressMessage("ReSharper", "RedundantTypeArgumentsOfMethod")]
      private void SetupDefaults()
      {
      }

      public PluginModelBuilder Message(string value)
      {
        _Message = value;
        return this;
      }

      public PluginModelBuilder Name(string value)
      {
        _Name = value;
        return this;
      }

      public PluginModelBuilder DeviceType(DevType? value)
      {
        _DeviceType = value;
        return this;
      }

      /// <summary>
      /// Converts each dictionary entry to a PropertyModel, so {"port": "COM3"} becomes one entry
      /// with Name "port" and Value "COM3". A non-string value fails the cast with
      /// InvalidCastException. A null value casts to null and then fails PropertyModel validation.
      /// A null dictionary throws NullReferenceException when enumerated. An empty dictionary
      /// yields an empty list, not null.
      /// </summary>
      public PluginModelBuilder Properties(Dictionary<string, object> value)
      {
          List<PropertyModel> list = new List<PropertyModel>();
          foreach (var item in value)
          {
              list.Add(PropertyModel.Builder()
                .Name(item.Key)
                .Value((string)item.Value)
                .Build());
          }

          _Properties = list;
          return this;
      }

      public PluginModelBuilder Properties(List<PropertyModel> value)
      {
        _Properties = value;
        return this;
      }

      public PluginModel Build()
      {
        Validate();
        return new PluginModel(
          _Message,
          _Name,
          _DeviceType,
          _Properties);
      }

      /// <summary>
      /// Message and Properties are optional here. Message may therefore reach the base class as
      /// null, even though BaseResponseModel's own builder would refuse it.
      /// </summary>
      private void Validate()
      {
        if (_Name == null)
        {
          throw new ArgumentException("Name is a required property for PluginModel and cannot be null");
        }

        if (_DeviceType == null)
        {
          throw new ArgumentException("DeviceType is a required property for PluginModel and cannot be null");
        }
      }
    }
  }
}

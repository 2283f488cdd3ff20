#pragma warning disable CS0108

using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using Sharpility.Base;
using Sharpility.Extensions;

namespace Calbevex.BELVIZA.DevicePluginService.REST.Models
{
  /// <summary>
  /// Immutable domain class VersionModel.
  /// </summary>
  /// <remarks>
  /// WARNING: DO NOT MODIFY this file. It is generated.
  /// </remarks>
  public sealed class VersionModel : BaseResponseModel, IEquatable<VersionModel>
  {
    public string Description { get; private set; }

    /// <summary>
    /// The obsolete-as-error attribute makes calls from code fail to compile. The base receives
    /// null, so an instance created by reflection starts with no Message.
    /// </summary>
    [Obsolete("Deserializing requires setters", true)]
    public VersionModel() : base(null)
    {
    }

    private VersionModel(string Message, string Description) : base(Message)
    {
      this.Description = Description;
    }

    public static VersionModelBuilder Builder()
    {
      return new VersionModelBuilder();
    }

    public VersionModelBuilder With()
    {
      // A builder returned by With keeps both values, so Build on it passes validation unless one
      // of them is later set to null.
      return Builder().Message(Message).Description(Description);
    }

    public override string ToString()
    {
      return this.PropertiesToString();
    }

    public override bool Equals(object obj)
    {
      return this.EqualsByProperties(obj);
    }

    public bool Equals(VersionModel other)
    {
      return Equals((object) other);
    }

    public override int GetHashCode()
    {
      return this.PropertiesHash();
    }

    public static bool operator ==(VersionModel left, VersionModel right)
    {
      return Equals(left, right);
    }

    public static bool operator !=(VersionModel left, VersionModel right)
    {
      return !Equals(left, right);
    }        


    /// <summary>
    /// Builder class for VersionModel.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public sealed class VersionModelBuilder
    {
      private string _Message;
      private string _Description;

      internal VersionModelBuilder()
      {
        SetupDefaults();
      }

      [SuppressMessage("ReSharper", "RedundantTypeArgumentsOfMethod")]
      private void SetupDefaults()
      {
      }

      public VersionModelBuilder Message(string value)
      {
        _Message = value;
        return this;
      }

      public VersionModelBuilder Description(string value)
      {
        _Description = value;
        return this;
      }

      public VersionModel Build()
      {
        Validate();
        return new VersionModel(
          _Message,
          _Description);
      }

      private void Validate()
      {
        // Message is checked first, so with both unset the exception names Message. Empty strings
        // pass, since only null is rejected.
        if (_Message == null)
        {
          throw new ArgumentException("Message is a required property for VersionModel and cannot be null");
        }
        if (_Description == null)
        {
          throw new ArgumentException("Description is a required property for VersionModel and cannot be null");
        }
      }
    }
  }
}

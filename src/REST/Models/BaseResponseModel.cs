#pragma warning disable CS0108

using System;
using System.Diagnostics.CodeAnalysis;
using Sharpility.Base;
using Sharpility.Extensions;

namespace Calbevex.BELVIZA.DevicePluginService.REST.Models
{
  /// <summary>
  /// Immutable domain class BaseResponseModel.
  /// </summary>
  /// <remarks>
  /// WARNING: DO NOT MODIFY this file. It is generated.
  /// </remarks>
  public class BaseResponseModel : IEquatable<BaseResponseModel>
  {
    public string Message { get; private set; }

    /// <summary>
    /// Obsolete with error set to true makes any compiled call a build error, so this constructor
    /// is reachable only through reflection, such as a deserializer.
    /// </summary>
    [Obsolete("Deserializing requires setters", true)]
    public BaseResponseModel()
    {
    }

    protected BaseResponseModel(string Message)
    {
      this.Message = Message;
    }

    public static BaseResponseModelBuilder Builder()
    {
      return new BaseResponseModelBuilder();
    }

    /// <summary>
    /// Seeds a new builder with this instance's Message so a changed copy can be built while this
    /// one stays as it is.
    /// </summary>
    public BaseResponseModelBuilder With()
    {
      return Builder().Message(Message);
    }

    public override string ToString()
    {
      return this.PropertiesToString();
    }

    public override bool Equals(object obj)
    {
      return this.EqualsByProperties(obj);
    }

    public bool Equals(BaseResponseModel other)
    {
      return Equals((object) other);
    }

    public override int GetHashCode()
    {
      return this.PropertiesHash();
    }

    public static bool operator ==(BaseResponseModel left, BaseResponseModel right)
    {
      // Static object.Equals handles nulls: two nulls are equal and one null is not; otherwise it
      // calls left.Equals(right), which reaches EqualsByProperties.
      return Equals(left, right);
    }

    public static bool operator !=(BaseResponseModel left, BaseResponseModel right)
    {
      return !Equals(left, right);
    }        


    /// <summary>
    /// Builder class for BaseResponseModel.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public sealed class BaseResponseModelBuilder
    {
      private string _Message;

      internal BaseResponseModelBuilder()
      {
        SetupDefaults();
      }

      [SuppressMessage("ReSharper", "RedundantTypeArgumentsOfMethod")]
      private void SetupDefaults()
      {
      }

      public BaseResponseModelBuilder Message(string value)
      {
        _Message = value;
        return this;
      }

      public BaseResponseModel Build()
      {
        // Validation runs before construction, so a builder with no Message set throws
        // ArgumentException instead of producing an instance.
        Validate();
        return new BaseResponseModel(
          _Message);
      }

      private void Validate()
      {
        if (_Message == null)
        {
          throw new ArgumentException("Message is a required property for BaseResponseModel and cannot be null");
        }
      }
    }
  }
}

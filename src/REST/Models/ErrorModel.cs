/*
 * Models an error response as an immutable Message plus an optional StatusCode string. It is built
 * through a nested fluent builder whose Build throws ArgumentException when Message is null. It
 * extends BaseResponseModel, passing Message to the base constructor. Its static Builder and
 * instance With hide the base versions, so callers get an ErrorModelBuilder. Equality and hashing
 * compare property values.
 */
#pragma warning disable CS0108

using System;
using System.Diagnostics.CodeAnalysis;
using Sharpility.Base;
using Sharpility.Extensions;

namespace Calbevex.BELVIZA.DevicePluginService.REST.Models
{
  /// <summary>
  /// Immutable domain class ErrorModel.
  /// </summary>
  /// <remarks>
  /// WARNING: DO NOT MODIFY this file. It is generated.
  /// </remarks>
  public sealed class ErrorModel : BaseResponseModel, IEquatable<ErrorModel>
  {
    public string StatusCode { get; private set; }

    /// <summary>
    /// Passes null to the base, so an instance created by reflection starts with a null Message.
    /// </summary>
    [Obsolete("Deserializing requires setters", true)]
    public ErrorModel() : base(null)
    {
    }

    private ErrorModel(string Message, string StatusCode) : base(Message)
    {
      this.StatusCode = StatusCode;
    }

    public static ErrorModelBuilder Builder()
    {
      return new ErrorModelBuilder();
    }

    public ErrorModelBuilder With()
    {
      // Copies both fields into a fresh builder. For example, Message "timeout" with StatusCode
      // null comes back as the same pair until either is changed.
      return Builder().Message(Message).StatusCode(StatusCode);
    }

    public override string ToString()
    {
      return this.PropertiesToString();
    }

    public override bool Equals(object obj)
    {
      return this.EqualsByProperties(obj);
    }

    public bool Equals(ErrorModel other)
    {
      // Casting to object routes the call to the Equals(object) override, so both overloads share
      // one property-based comparison.
      return Equals((object) other);
    }

    public override int GetHashCode()
    {
      return this.PropertiesHash();
    }

    public static bool operator ==(ErrorModel left, ErrorModel right)
    {
      return Equals(left, right);
    }

    public static bool operator !=(ErrorModel left, ErrorModel right)
    {
      return !Equals(left, right);
    }        


    /// <summary>
    /// Builder class for ErrorModel.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public sealed class ErrorModelBuilder
    {
      private string _Message;
      private string _StatusCode;

      internal ErrorModelBuilder()
      {
        SetupDefaults();
      }

      [SuppressMessage("ReSharper", "RedundantTypeArgumentsOfMethod")]
      private void SetupDefaults()
      {
      }

      public ErrorModelBuilder Message(string value)
      {
        _Message = value;
        return this;
      }

      public ErrorModelBuilder StatusCode(string value)
      {
        _StatusCode = value;
        return this;
      }

      public ErrorModel Build()
      {
        Validate();
        return new ErrorModel(
          _Message,
          _StatusCode);
      }

      /// <summary>
      /// Only Message is checked, so StatusCode may stay null, as the request error handler in the
      /// bootstrapper passes it.
      /// </summary>
      private void Validate()
      {
        if (_Message == null)
        {
          throw new ArgumentException("Message is a required property for ErrorModel and cannot be null");
        }
      }
    }
  }
}

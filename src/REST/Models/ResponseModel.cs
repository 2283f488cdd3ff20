/*
 * Wraps a general response as an immutable Message with untyped Data and Image payloads, so a
 * route can return any object the serializer can handle. Its nested builder stores whatever it is
 * given, and Build applies no checks, so every field, Message included, may be null. With copies
 * the three values into a new builder. Equality and hashing go through property values.
 */
#pragma warning disable CS0108

using System;
using System.Diagnostics.CodeAnalysis;
using Sharpility.Base;
using Sharpility.Extensions;

namespace Calbevex.BELVIZA.DevicePluginService.REST.Models
{
  /// <summary>
  /// Immutable domain class ResponseModel.
  /// </summary>
  /// <remarks>
  /// WARNING: DO NOT MODIFY this file. It is generated.
  /// </remarks>
  public sealed class ResponseModel : BaseResponseModel, IEquatable<ResponseModel>
  {
    /// <summary>
    /// Typed as object, so the JSON shape depends entirely on the runtime value assigned here.
    /// </summary>
    public object Data { get; private set; }

    public object Image { get; private set; }

    [Obsolete("Deserializing requires setters", true)]
    public ResponseModel() : base(null)
    {
    }

    private ResponseModel(string Message, object Data, object Image) : base(Message)
    {
      this.Data = Data;
      this.Image = Image;
    }

    public static ResponseModelBuilder Builder()
    {
      return new ResponseModelBuilder();
    }

    public ResponseModelBuilder With()
    {
      // Data and Image are copied by reference, so a mutable payload is shared between the
      // original and any copy built from it.
      return Builder().Message(Message).Data(Data).Image(Image);
    }

    public override string ToString()
    {
      return this.PropertiesToString();
    }

    public override bool Equals(object obj)
    {
      return this.EqualsByProperties(obj);
    }

    public bool Equals(ResponseModel other)
    {
      return Equals((object) other);
    }

    public override int GetHashCode()
    {
      return this.PropertiesHash();
    }

    public static bool operator ==(ResponseModel left, ResponseModel right)
    {
      return Equals(left, right);
    }

    public static bool operator !=(ResponseModel left, ResponseModel right)
    {
      return !Equals(left, right);
    }        


    /// <summary>
    /// Builder class for ResponseModel.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public sealed class ResponseModelBuilder
    {
      private string _Message;
      private object _Data;
      private object _Image;

      internal ResponseModelBuilder()
      {
        SetupDefaults();
      }

      [SuppressMessage("ReSharper", "RedundantTypeArgumentsOfMethod")]
      private void SetupDefaults()
      {
      }

      public ResponseModelBuilder Message(string value)
      {
        _Message = value;
        return this;
      }

      public ResponseModelBuilder Data(object value)
      {
        _Data = value;
        return this;
      }

      public ResponseModelBuilder Image(object value)
      {
        _Image = value;
        return this;
      }

      public ResponseModel Build()
      {
        Validate();
        return new ResponseModel(
          _Message,
          _Data,
          _Image);
      }

      /// <summary>
      /// Has no checks, so Build accepts any combination of values, including none set at all.
      /// </summary>
      private void Validate()
      {
      }
    }
  }
}

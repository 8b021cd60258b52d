#nullable enable
#pragma warning disable CS0162 // Unreachable code
#pragma warning disable CS0219 // Variable assigned but never used
#pragma warning disable CS8618 // Non-nullable field is uninitialized
#pragma warning disable CS8632 // Annotation for nullable reference types required
#pragma warning disable CS8633 // Nullability constraints for type parameter do not match implemented interface method.
#pragma warning disable SYSLIB1102 // Types used by the source generator are subject to change and should not be relied upon.

namespace VelvoRix.Phone.Contracts
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Immutable;
    using System.Text.Encodings.Web;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;

    public sealed partial class PhoneJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private static JsonPropertyInfo[] MaxQrDtoPropInit(JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::VelvoRix.Phone.Contracts.MaxQrDto),
                Converter = null,
                Getter = static (obj) => ((global::VelvoRix.Phone.Contracts.MaxQrDto)obj).Link,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Link",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::VelvoRix.Phone.Contracts.MaxQrDto).GetProperty("Link", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<Type>(), null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info0);
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::VelvoRix.Phone.Contracts.MaxQrDto),
                Converter = null,
                Getter = static (obj) => ((global::VelvoRix.Phone.Contracts.MaxQrDto)obj).Png,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Png",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::VelvoRix.Phone.Contracts.MaxQrDto).GetProperty("Png", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<Type>(), null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info1);
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::VelvoRix.Phone.Contracts.MaxQrDto),
                Converter = null,
                Getter = static (obj) => ((global::VelvoRix.Phone.Contracts.MaxQrDto)obj).Problem,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Problem",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::VelvoRix.Phone.Contracts.MaxQrDto).GetProperty("Problem", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<Type>(), null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info2);
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::VelvoRix.Phone.Contracts.MaxQrDto),
                Converter = null,
                Getter = static (obj) => ((global::VelvoRix.Phone.Contracts.MaxQrDto)obj).Subscribed,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Subscribed",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::VelvoRix.Phone.Contracts.MaxQrDto).GetProperty("Subscribed", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<Type>(), null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info3);
            return properties;
        }

        private void MaxQrDtoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::VelvoRix.Phone.Contracts.MaxQrDto? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            string? valueLink = value.Link;
            if (valueLink != null)
            {
                writer.WriteString(PropName_link, valueLink);
            }
            string? valuePng = value.Png;
            if (valuePng != null)
            {
                writer.WriteString(PropName_png, valuePng);
            }
            string? valueProblem = value.Problem;
            if (valueProblem != null)
            {
                writer.WriteString(PropName_problem, valueProblem);
            }
            writer.WriteBoolean(PropName_subscribed, value.Subscribed);
            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] MaxQrDtoCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Link",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true 
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Png",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true 
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Problem",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true 
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Subscribed",
                ParameterType = typeof(bool),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false 
            }
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::VelvoRix.Phone.Contracts.OrderDto> OrderDto
        {
            get => _OrderDto ??= (JsonTypeInfo<global::VelvoRix.Phone.Contracts.OrderDto>)Options.GetTypeInfo(typeof(global::VelvoRix.Phone.Contracts.OrderDto));
        }

        private JsonTypeInfo<global::VelvoRix.Phone.Contracts.OrderDto> Create_OrderDto(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::VelvoRix.Phone.Contracts.OrderDto>(options, out JsonTypeInfo<global::VelvoRix.Phone.Contracts.OrderDto> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::VelvoRix.Phone.Contracts.OrderDto>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static (args) => new global::VelvoRix.Phone.Contracts.OrderDto((int)args[0], (global::System.DateTime)args[1], (global::VelvoRix.Phone.Contracts.OrderState)args[2], (int)args[3], (string)args[4], (string)args[5], (string)args[6], (string)args[7], (string)args[8], (int? )args[9], (string)args[10], (string)args[11], (string)args[12], (long)args[13], (long)args[14], (long)args[15], (long)args[16], (long)args[17], (global::System.Collections.Generic.IReadOnlyList<global::VelvoRix.Phone.Contracts.WorkLineDto>)args[18], (global::System.Collections.Generic.IReadOnlyList<global::VelvoRix.Phone.Contracts.PartLineDto>)args[19], (global::System.Collections.Generic.IReadOnlyList<global::VelvoRix.Phone.Contracts.PaymentDto>)args[20])
                    {
                        Version = (int)args[21],
                        CarId = (int? )args[22],
                        Discounts = (global::VelvoRix.Phone.Contracts.DiscountsDto)args[23],
                        Editable = (bool)args[24],
                        CanRemoveLines = (bool)args[25],
                        Photos = (global::System.Collections.Generic.IReadOnlyList<global::VelvoRix.Phone.Contracts.PhotoDto>)args[26],
                    },
                    PropertyMetadataInitializer = _ => OrderDtoPropInit(options),
                    ConstructorParameterMetadataInitializer = OrderDtoCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::VelvoRix.Phone.Contracts.OrderDto).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new[] { typeof(int), typeof(global::System.DateTime), typeof(global::VelvoRix.Phone.Contracts.OrderState), typeof(int), typeof(string), typeof(string), typeof(string), typeof(string), typeof(string), typeof(int? ), typeof(string), typeof(string), typeof(string), typeof(long), typeof(long), typeof(long), typeof(long), typeof(long), typeof(global::System.Collections.Generic.IReadOnlyList<global::VelvoRix.Phone.Contracts.WorkLineDto>), typeof(global::System.Collections.Generic.IReadOnlyList<global::VelvoRix.Phone.Contracts.PartLineDto>), typeof(global::System.Collections.Generic.IReadOnlyList<global::VelvoRix.Phone.Contracts.PaymentDto>) }, null),
                    SerializeHandler = OrderDtoSerializeHandler,
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::VelvoRix.Phone.Contracts.OrderDto>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS0162 // Unreachable code
#pragma warning restore CS0219 // Variable assigned but never used
#pragma warning restore CS8618 // Non-nullable field is uninitialized
#pragma warning restore CS8632 // Annotation for nullable reference types required
#pragma warning restore CS8633 // Nullability constraints for type parameter do not match implemented interface method.
#pragma warning restore SYSLIB1102 // Types used by the source generator are subject to change and should not be relied upon.

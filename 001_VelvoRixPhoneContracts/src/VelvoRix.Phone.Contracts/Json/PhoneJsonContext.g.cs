using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.ComponentModel;
using System.Numerics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Converters;
using System.Text.Json.Serialization.Metadata;

namespace VelvoRix.Phone.Contracts
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.14.42308")]
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(global::System.Text.Json.JsonSerializerDefaults.Web, UseStringEnumConverter = true, DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::VelvoRix.Phone.Contracts.HelloDto))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::VelvoRix.Phone.Contracts.PairRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::VelvoRix.Phone.Contracts.PairResponse))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::VelvoRix.Phone.Contracts.SessionDto))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::VelvoRix.Phone.Contracts.MaxQrDto))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::VelvoRix.Phone.Contracts.ErrorDto))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::VelvoRix.Phone.Contracts.AppVersionDto))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::VelvoRix.Phone.Contracts.DayDto))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::VelvoRix.Phone.Contracts.OrderListDto))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::VelvoRix.Phone.Contracts.CallerCardDto))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::VelvoRix.Phone.Contracts.OrderDto))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::VelvoRix.Phone.Contracts.ClientDto))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.IReadOnlyList<global::VelvoRix.Phone.Contracts.ClientListItemDto>))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.List<global::VelvoRix.Phone.Contracts.ClientListItemDto>))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::VelvoRix.Phone.Contracts.LinkMessage))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.List<global::VelvoRix.Phone.Contracts.CallDto>))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::VelvoRix.Phone.Contracts.AppointmentDto))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::VelvoRix.Phone.Contracts.BookingDto))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::VelvoRix.Phone.Contracts.AppointmentSaveDto))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::VelvoRix.Phone.Contracts.VoiceTextDto))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::VelvoRix.Phone.Contracts.VoiceBookingDto))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::VelvoRix.Phone.Contracts.VoiceOrderRequestDto))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::VelvoRix.Phone.Contracts.VoiceOrderDto))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::VelvoRix.Phone.Contracts.ShiftNotesDto))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::VelvoRix.Phone.Contracts.RecordOrderRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::VelvoRix.Phone.Contracts.RecordOrderDto))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::VelvoRix.Phone.Contracts.OrderSaveDto))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::VelvoRix.Phone.Contracts.OrderFormDto))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::VelvoRix.Phone.Contracts.WorkCatalogDto))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.List<global::VelvoRix.Phone.Contracts.ProductPickDto>))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.List<global::VelvoRix.Phone.Contracts.CarDto>))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::VelvoRix.Phone.Contracts.CarDto))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::VelvoRix.Phone.Contracts.ClientSaveDto))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.List<global::VelvoRix.Phone.Contracts.PhoneOwnerDto>))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::VelvoRix.Phone.Contracts.CarSaveDto))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.List<global::VelvoRix.Phone.Contracts.CatalogMakeDto>))]
    public sealed partial class PhoneJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::VelvoRix.Phone.Contracts.AppVersionDto> Create_AppVersionDto(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::VelvoRix.Phone.Contracts.AppVersionDto>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::VelvoRix.Phone.Contracts.AppVersionDto>? jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::VelvoRix.Phone.Contracts.AppVersionDto> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::VelvoRix.Phone.Contracts.AppVersionDto((int)args[0], (string)args[1]),
                    PropertyMetadataInitializer = _ => AppVersionDtoPropInit(options),
                    ConstructorParameterMetadataInitializer = AppVersionDtoCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::VelvoRix.Phone.Contracts.AppVersionDto).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[]{typeof(int), typeof(string)}, modifiers: null),
                    SerializeHandler = AppVersionDtoSerializeHandler
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] AppVersionDtoPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::VelvoRix.Phone.Contracts.AppVersionDto),
                Converter = null,
                Getter = static obj => ((global::VelvoRix.Phone.Contracts.AppVersionDto)obj).Code,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Code",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::VelvoRix.Phone.Contracts.AppVersionDto).GetProperty("Code", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(int), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::VelvoRix.Phone.Contracts.AppVersionDto),
                Converter = null,
                Getter = static obj => ((global::VelvoRix.Phone.Contracts.AppVersionDto)obj).Name,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::VelvoRix.Phone.Contracts.AppVersionDto).GetProperty("Name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            return properties;
        }

        private void AppVersionDtoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::VelvoRix.Phone.Contracts.AppVersionDto? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteNumber(PropName_code, value.Code);
            string? __value_Name = value.Name;
            if (__value_Name != null)
            {
                writer.WriteString(PropName_name, __value_Name);
            }

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] AppVersionDtoCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Code",
                ParameterType = typeof(int),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Name",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
        };
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::VelvoRix.Phone.Contracts.BookingDto> BookingDto => _BookingDto ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::VelvoRix.Phone.Contracts.BookingDto>)Options.GetTypeInfo(typeof(global::VelvoRix.Phone.Contracts.BookingDto));
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::VelvoRix.Phone.Contracts.BookingDto> Create_BookingDto(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::VelvoRix.Phone.Contracts.BookingDto>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::VelvoRix.Phone.Contracts.BookingDto>? jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::VelvoRix.Phone.Contracts.BookingDto> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::VelvoRix.Phone.Contracts.BookingDto((global::System.DateTime)args[0], (bool)args[1], (string?)args[2], (global::System.Collections.Generic.IReadOnlyList<global::VelvoRix.Phone.Contracts.PostDto>)args[3], (global::System.Collections.Generic.IReadOnlyList<global::VelvoRix.Phone.Contracts.EmployeeDto>)args[4], (global::System.DateTime)args[5]),
                    PropertyMetadataInitializer = _ => BookingDtoPropInit(options),
                    ConstructorParameterMetadataInitializer = BookingDtoCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::VelvoRix.Phone.Contracts.BookingDto).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[]{typeof(global::System.DateTime), typeof(bool), typeof(string), typeof(global::System.Collections.Generic.IReadOnlyList<global::VelvoRix.Phone.Contracts.PostDto>), typeof(global::System.Collections.Generic.IReadOnlyList<global::VelvoRix.Phone.Contracts.EmployeeDto>), typeof(global::System.DateTime)}, modifiers: null),
                    SerializeHandler = BookingDtoSerializeHandler
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] BookingDtoPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[6];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTime>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::VelvoRix.Phone.Contracts.BookingDto),
                Converter = null,
                Getter = static obj => ((global::VelvoRix.Phone.Contracts.BookingDto)obj).Date,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Date",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::VelvoRix.Phone.Contracts.BookingDto).GetProperty("Date", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.DateTime), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.DateTime>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::VelvoRix.Phone.Contracts.BookingDto),
                Converter = null,
                Getter = static obj => ((global::VelvoRix.Phone.Contracts.BookingDto)obj).IsWorking,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsWorking",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::VelvoRix.Phone.Contracts.BookingDto).GetProperty("IsWorking", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::VelvoRix.Phone.Contracts.BookingDto),
                Converter = null,
                Getter = static obj => ((global::VelvoRix.Phone.Contracts.BookingDto)obj).Hours,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Hours",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::VelvoRix.Phone.Contracts.BookingDto).GetProperty("Hours", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::VelvoRix.Phone.Contracts.PostDto>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::VelvoRix.Phone.Contracts.BookingDto),
                Converter = null,
                Getter = static obj => ((global::VelvoRix.Phone.Contracts.BookingDto)obj).Posts,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Posts",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::VelvoRix.Phone.Contracts.BookingDto).GetProperty("Posts", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Collections.Generic.IReadOnlyList<global::VelvoRix.Phone.Contracts.PostDto>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<global::VelvoRix.Phone.Contracts.PostDto>>(options, info3);
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::VelvoRix.Phone.Contracts.EmployeeDto>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::VelvoRix.Phone.Contracts.BookingDto),
                Converter = null,
                Getter = static obj => ((global::VelvoRix.Phone.Contracts.BookingDto)obj).OnShift,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "OnShift",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::VelvoRix.Phone.Contracts.BookingDto).GetProperty("OnShift", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Collections.Generic.IReadOnlyList<global::VelvoRix.Phone.Contracts.EmployeeDto>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<global::VelvoRix.Phone.Contracts.EmployeeDto>>(options, info4);
            properties[4].IsGetNullable = false;
            properties[4].IsSetNullable = false;

            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTime>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::VelvoRix.Phone.Contracts.BookingDto),
                Converter = null,
                Getter = static obj => ((global::VelvoRix.Phone.Contracts.BookingDto)obj).Suggested,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Suggested",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::VelvoRix.Phone.Contracts.BookingDto).GetProperty("Suggested", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.DateTime), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.DateTime>(options, info5);

            return properties;
        }

        private void BookingDtoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::VelvoRix.Phone.Contracts.BookingDto? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_date, value.Date);
            writer.WriteBoolean(PropName_isWorking, value.IsWorking);
            string? __value_Hours = value.Hours;
            if (__value_Hours != null)
            {
                writer.WriteString(PropName_hours, __value_Hours);
            }

            global::System.Collections.Generic.IReadOnlyList<global::VelvoRix.Phone.Contracts.PostDto>? __value_Posts = value.Posts;
            if (__value_Posts != null)
            {
                writer.WritePropertyName(PropName_posts);
                IReadOnlyListPostDtoSerializeHandler(writer, __value_Posts);
            }

            global::System.Collections.Generic.IReadOnlyList<global::VelvoRix.Phone.Contracts.EmployeeDto>? __value_OnShift = value.OnShift;
            if (__value_OnShift != null)
            {
                writer.WritePropertyName(PropName_onShift);
                IReadOnlyListEmployeeDtoSerializeHandler(writer, __value_OnShift);
            }

            writer.WriteString(PropName_suggested, value.Suggested);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] BookingDtoCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Date",
                ParameterType = typeof(global::System.DateTime),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "IsWorking",
                ParameterType = typeof(bool),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Hours",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Posts",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::VelvoRix.Phone.Contracts.PostDto>),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "OnShift",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::VelvoRix.Phone.Contracts.EmployeeDto>),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Suggested",
                ParameterType = typeof(global::System.DateTime),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
        };
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::VelvoRix.Phone.Contracts.CallDto> CallDto => _CallDto ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::VelvoRix.Phone.Contracts.CallDto>)Options.GetTypeInfo(typeof(global::VelvoRix.Phone.Contracts.CallDto));
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::VelvoRix.Phone.Contracts.CallDto> Create_CallDto(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::VelvoRix.Phone.Contracts.CallDto>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::VelvoRix.Phone.Contracts.CallDto>? jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::VelvoRix.Phone.Contracts.CallDto> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::VelvoRix.Phone.Contracts.CallDto((string?)args[0], (bool)args[1], (string?)args[2], (global::System.DateTime)args[3], (global::VelvoRix.Phone.Contracts.CallState)args[4], (bool)args[5], (int)args[6]),
                    PropertyMetadataInitializer = _ => CallDtoPropInit(options),
                    ConstructorParameterMetadataInitializer = CallDtoCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::VelvoRix.Phone.Contracts.CallDto).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[]{typeof(string), typeof(bool), typeof(string), typeof(global::System.DateTime), typeof(global::VelvoRix.Phone.Contracts.CallState), typeof(bool), typeof(int)}, modifiers: null),
                    SerializeHandler = CallDtoSerializeHandler
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}

#pragma warning disable CS0618
namespace VelvoRix.Phone.Contracts
{
    using global::System;
    using global::System.Buffers;
    using global::System.Collections.Generic;
    using global::System.Reflection;
    using global::System.Text.Encodings.Web;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;

    public sealed partial class PhoneJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private static JsonPropertyInfo[] LinkMessagePropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[11];

            JsonPropertyInfoValues<string> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::VelvoRix.Phone.Contracts.LinkMessage),
                Converter = null,
                Getter = static obj => ((global::VelvoRix.Phone.Contracts.LinkMessage)obj).Type,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Type",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::VelvoRix.Phone.Contracts.LinkMessage).GetProperty("Type", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(string), Type.EmptyTypes, modifiers: null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            JsonPropertyInfoValues<global::VelvoRix.Phone.Contracts.SessionDto> info1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::VelvoRix.Phone.Contracts.LinkMessage),
                Converter = null,
                Getter = static obj => ((global::VelvoRix.Phone.Contracts.LinkMessage)obj).Session,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Session",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::VelvoRix.Phone.Contracts.LinkMessage).GetProperty("Session", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(global::VelvoRix.Phone.Contracts.SessionDto), Type.EmptyTypes, modifiers: null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<global::VelvoRix.Phone.Contracts.SessionDto>(options, info1);

            JsonPropertyInfoValues<global::VelvoRix.Phone.Contracts.DialDto> info2 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::VelvoRix.Phone.Contracts.LinkMessage),
                Converter = null,
                Getter = static obj => ((global::VelvoRix.Phone.Contracts.LinkMessage)obj).Dial,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Dial",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::VelvoRix.Phone.Contracts.LinkMessage).GetProperty("Dial", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(global::VelvoRix.Phone.Contracts.DialDto), Type.EmptyTypes, modifiers: null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<global::VelvoRix.Phone.Contracts.DialDto>(options, info2);

            JsonPropertyInfoValues<global::VelvoRix.Phone.Contracts.ShowQrDto> info3 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::VelvoRix.Phone.Contracts.LinkMessage),
                Converter = null,
                Getter = static obj => ((global::VelvoRix.Phone.Contracts.LinkMessage)obj).Qr,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Qr",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::VelvoRix.Phone.Contracts.LinkMessage).GetProperty("Qr", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(global::VelvoRix.Phone.Contracts.ShowQrDto), Type.EmptyTypes, modifiers: null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo<global::VelvoRix.Phone.Contracts.ShowQrDto>(options, info3);

            JsonPropertyInfoValues<global::VelvoRix.Phone.Contracts.DialResultDto> info4 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::VelvoRix.Phone.Contracts.LinkMessage),
                Converter = null,
                Getter = static obj => ((global::VelvoRix.Phone.Contracts.LinkMessage)obj).Result,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Result",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::VelvoRix.Phone.Contracts.LinkMessage).GetProperty("Result", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(global::VelvoRix.Phone.Contracts.DialResultDto), Type.EmptyTypes, modifiers: null),
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo<global::VelvoRix.Phone.Contracts.DialResultDto>(options, info4);

            JsonPropertyInfoValues<global::VelvoRix.Phone.Contracts.AppVersionDto> info5 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::VelvoRix.Phone.Contracts.LinkMessage),
                Converter = null,
                Getter = static obj => ((global::VelvoRix.Phone.Contracts.LinkMessage)obj).App,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "App",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::VelvoRix.Phone.Contracts.LinkMessage).GetProperty("App", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(global::VelvoRix.Phone.Contracts.AppVersionDto), Type.EmptyTypes, modifiers: null),
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo<global::VelvoRix.Phone.Contracts.AppVersionDto>(options, info5);

            JsonPropertyInfoValues<global::VelvoRix.Phone.Contracts.CallDto> info6 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::VelvoRix.Phone.Contracts.LinkMessage),
                Converter = null,
                Getter = static obj => ((global::VelvoRix.Phone.Contracts.LinkMessage)obj).Call,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Call",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::VelvoRix.Phone.Contracts.LinkMessage).GetProperty("Call", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(global::VelvoRix.Phone.Contracts.CallDto), Type.EmptyTypes, modifiers: null),
            };
            properties[6] = JsonMetadataServices.CreatePropertyInfo<global::VelvoRix.Phone.Contracts.CallDto>(options, info6);

            JsonPropertyInfoValues<global::VelvoRix.Phone.Contracts.CallerCardDto> info7 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::VelvoRix.Phone.Contracts.LinkMessage),
                Converter = null,
                Getter = static obj => ((global::VelvoRix.Phone.Contracts.LinkMessage)obj).Caller,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Caller",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::VelvoRix.Phone.Contracts.LinkMessage).GetProperty("Caller", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(global::VelvoRix.Phone.Contracts.CallerCardDto), Type.EmptyTypes, modifiers: null),
            };
            properties[7] = JsonMetadataServices.CreatePropertyInfo<global::VelvoRix.Phone.Contracts.CallerCardDto>(options, info7);

            JsonPropertyInfoValues<string> info8 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::VelvoRix.Phone.Contracts.LinkMessage),
                Converter = null,
                Getter = static obj => ((global::VelvoRix.Phone.Contracts.LinkMessage)obj).Ack,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Ack",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::VelvoRix.Phone.Contracts.LinkMessage).GetProperty("Ack", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(string), Type.EmptyTypes, modifiers: null),
            };
            properties[8] = JsonMetadataServices.CreatePropertyInfo<string>(options, info8);

            JsonPropertyInfoValues<global::System.Collections.Generic.List<string>> info9 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::VelvoRix.Phone.Contracts.LinkMessage),
                Converter = null,
                Getter = static obj => ((global::VelvoRix.Phone.Contracts.LinkMessage)obj).Lines,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Lines",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::VelvoRix.Phone.Contracts.LinkMessage).GetProperty("Lines", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.List<string>), Type.EmptyTypes, modifiers: null),
            };
            properties[9] = JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<string>>(options, info9);

            JsonPropertyInfoValues<global::System.Nullable<global::System.DateTime>> info10 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::VelvoRix.Phone.Contracts.LinkMessage),
                Converter = null,
                Getter = static obj => ((global::VelvoRix.Phone.Contracts.LinkMessage)obj).SentAt,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SentAt",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::VelvoRix.Phone.Contracts.LinkMessage).GetProperty("SentAt", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(global::System.Nullable<global::System.DateTime>), Type.EmptyTypes, modifiers: null),
            };
            properties[10] = JsonMetadataServices.CreatePropertyInfo<global::System.Nullable<global::System.DateTime>>(options, info10);

            return properties;
        }

        private void LinkMessageSerializeHandler(Utf8JsonWriter writer, global::VelvoRix.Phone.Contracts.LinkMessage value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            {
                string propValue = value.Type;
                if (propValue is not null)
                {
                    writer.WriteString(PropName_type, propValue);
                }
            }

            {
                global::VelvoRix.Phone.Contracts.SessionDto propValue = value.Session;
                if (propValue is not null)
                {
                    writer.WritePropertyName(PropName_session);
                    this.SessionDtoSerializeHandler(writer, propValue);
                }
            }

            {
                global::VelvoRix.Phone.Contracts.DialDto propValue = value.Dial;
                if (propValue is not null)
                {
                    writer.WritePropertyName(PropName_dial);
                    this.DialDtoSerializeHandler(writer, propValue);
                }
            }

            {
                global::VelvoRix.Phone.Contracts.ShowQrDto propValue = value.Qr;
                if (propValue is not null)
                {
                    writer.WritePropertyName(PropName_qr);
                    this.ShowQrDtoSerializeHandler(writer, propValue);
                }
            }

            {
                global::VelvoRix.Phone.Contracts.DialResultDto propValue = value.Result;
                if (propValue is not null)
                {
                    writer.WritePropertyName(PropName_result);
                    this.DialResultDtoSerializeHandler(writer, propValue);
                }
            }

            {
                global::VelvoRix.Phone.Contracts.AppVersionDto propValue = value.App;
                if (propValue is not null)
                {
                    writer.WritePropertyName(PropName_app);
                    this.AppVersionDtoSerializeHandler(writer, propValue);
                }
            }

            {
                global::VelvoRix.Phone.Contracts.CallDto propValue = value.Call;
                if (propValue is not null)
                {
                    writer.WritePropertyName(PropName_call);
                    this.CallDtoSerializeHandler(writer, propValue);
                }
            }

            {
                global::VelvoRix.Phone.Contracts.CallerCardDto propValue = value.Caller;
                if (propValue is not null)
                {
                    writer.WritePropertyName(PropName_caller);
                    this.CallerCardDtoSerializeHandler(writer, propValue);
                }
            }

            {
                string propValue = value.Ack;
                if (propValue is not null)
                {
                    writer.WriteString(PropName_ack, propValue);
                }
            }

            {
                global::System.Collections.Generic.List<string> propValue = value.Lines;
                if (propValue is not null)
                {
                    writer.WritePropertyName(PropName_lines);
                    this.ListStringSerializeHandler(writer, propValue);
                }
            }

            {
                global::System.Nullable<global::System.DateTime> propValue = value.SentAt;
                if (propValue.HasValue)
                {
                    writer.WritePropertyName(PropName_sentAt);
                    JsonSerializer.Serialize(writer, propValue, NullableDateTime);
                }
            }

            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] LinkMessageCtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Type",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Session",
                ParameterType = typeof(global::VelvoRix.Phone.Contracts.SessionDto),
                Position = 1,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Dial",
                ParameterType = typeof(global::VelvoRix.Phone.Contracts.DialDto),
                Position = 2,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Qr",
                ParameterType = typeof(global::VelvoRix.Phone.Contracts.ShowQrDto),
                Position = 3,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Result",
                ParameterType = typeof(global::VelvoRix.Phone.Contracts.DialResultDto),
                Position = 4,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "App",
                ParameterType = typeof(global::VelvoRix.Phone.Contracts.AppVersionDto),
                Position = 5,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Call",
                ParameterType = typeof(global::VelvoRix.Phone.Contracts.CallDto),
                Position = 6,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Caller",
                ParameterType = typeof(global::VelvoRix.Phone.Contracts.CallerCardDto),
                Position = 7,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Ack",
                ParameterType = typeof(string),
                Position = 8,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Lines",
                ParameterType = typeof(global::System.Collections.Generic.List<string>),
                Position = 9,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "SentAt",
                ParameterType = typeof(global::System.Nullable<global::System.DateTime>),
                Position = 10,
                IsNullable = true,
                IsMemberInitializer = true,
            },
        };
        public JsonTypeInfo<global::VelvoRix.Phone.Contracts.MaxQrDto> MaxQrDto
        {
            get => _MaxQrDto ??= (JsonTypeInfo<global::VelvoRix.Phone.Contracts.MaxQrDto>)Options.GetTypeInfo(typeof(global::VelvoRix.Phone.Contracts.MaxQrDto));
        }

        private JsonTypeInfo<global::VelvoRix.Phone.Contracts.MaxQrDto> Create_MaxQrDto(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::VelvoRix.Phone.Contracts.MaxQrDto>(options, out JsonTypeInfo<global::VelvoRix.Phone.Contracts.MaxQrDto> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::VelvoRix.Phone.Contracts.MaxQrDto> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::VelvoRix.Phone.Contracts.MaxQrDto((string)args[0], (string)args[1], (string)args[2], (bool)args[3]),
                    PropertyMetadataInitializer = _ => MaxQrDtoPropInit(options),
                    ConstructorParameterMetadataInitializer = MaxQrDtoCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::VelvoRix.Phone.Contracts.MaxQrDto).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, new Type[] { typeof(string), typeof(string), typeof(string), typeof(bool), }, modifiers: null),
                    SerializeHandler = MaxQrDtoSerializeHandler,
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::VelvoRix.Phone.Contracts.MaxQrDto>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}

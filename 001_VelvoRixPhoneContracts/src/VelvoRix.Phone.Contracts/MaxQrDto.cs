namespace VelvoRix.Phone.Contracts;

/// <summary>QR привязки мессенджера «Макс». <see cref="Link"/>
/// открывается на телефоне (диплинк/кор). <see cref="Png"/> — изображение
/// QR (data:image/png;base64,…), пусто если чат не получился.
/// <see cref="Subscribed"/> — носитель подписан, «Отправить в макс» доступна.</summary>
public sealed record MaxQrDto(string Link, string Png, string Problem, bool Subscribed);

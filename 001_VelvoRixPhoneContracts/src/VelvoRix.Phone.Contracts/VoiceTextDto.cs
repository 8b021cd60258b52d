namespace VelvoRix.Phone.Contracts;

// Текстовый ответ для одной фразы.
public sealed record VoiceTextDto(string Text);

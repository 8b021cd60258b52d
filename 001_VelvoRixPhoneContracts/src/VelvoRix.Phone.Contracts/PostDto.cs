namespace VelvoRix.Phone.Contracts;

// Пост обслуживания: Id + имя.
public sealed record PostDto(int Id, string Name);

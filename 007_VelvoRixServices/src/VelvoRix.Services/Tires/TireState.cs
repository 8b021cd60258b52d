namespace VelvoRix.Services.Tires;

/// <summary>Состояние комплекта на хранении: хранится, срок кончается, просрочен, выдан.</summary>
public enum TireState { Active, EndingSoon, Overdue, Issued }

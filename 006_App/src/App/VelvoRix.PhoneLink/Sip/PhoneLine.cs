using VelvoRix.Data.Entities;
using VelvoRix.Phone.Contracts;

namespace VelvoRix.Services.Sip;

/// <summary>Линия телефона приёмки: звонок, о котором сообщил телефон, — строка журнала звонков.</summary>
public static class PhoneLine
{
    public static CallReport Report(CallDto call) => new(call.Id,
        call.Incoming ? CallDirection.Incoming : CallDirection.Outgoing, call.Number,
        call.Started, call.Answered, call.Seconds, call.State == CallState.Ended);
}

/*
 * Tests clients, their cars and calls on a bare host with no seeded data. It covers finding a
 * client by a phone or plate in any form, moving a car to another owner with its ownership
 * history, and pointing out duplicate phones and plates. It also joins logged calls to clients by
 * number.
 */
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Orders;

namespace VelvoRix.Tests.Orders;

public sealed class ClientsAndCallsTests
{
    /// <summary>
    /// Builds a private client with only the name and phone set.
    /// </summary>
    private static ClientData Person(string name, string phone) =>
        new(0, ClientType.Person, name, phone, null, null, null, null, null, null);

    /// <summary>
    /// Builds a car with a fixed year, in which only the make, model and plate vary.
    /// </summary>
    private static CarData Car(string make, string model, string plate) =>
        new(0, make, model, 2018, plate, "", "", "", "");

    [Fact]
    public async Task Client_with_two_cars_is_found_by_phone_and_plate_and_a_car_changes_owner()
    {
        await using var shop = await TestHost.StartAsync();
        var clients = shop.Get<ClientService>();
        var cars = shop.Get<CarService>();

        var ivanov = await clients.SaveAsync(Person("Иванов Иван", "+7 912 345-67-89"));
        var camry = await cars.SaveAsync(Car("TOYOTA", "camry", "М777РУ66"), ivanov.Id);
        await cars.SaveAsync(Car("Kia", "Rio", "А123ВС96"), ivanov.Id);

        Assert.Equal(("Toyota", "Camry"), (camry.Make, camry.Model));   // в написании каталога
        // The phone is found when typed with a leading 8 and no separators, against a saved +7
        // with spaces and dashes.
        Assert.Equal(ivanov.Id, Assert.Single(await clients.SearchAsync("89123456789")).Client.Id);
        // A lower-case part of the plate finds the client and reports which car matched.
        Assert.Equal(camry.Id, Assert.Single(await clients.SearchAsync("м777ру")).FoundCarId);
        Assert.Equal(2, (await clients.GetCarsAsync(ivanov.Id)).Count);

        var petrov = await clients.SaveAsync(Person("Петров Пётр", "8 900 111-22-33"));
        await cars.TransferAsync(camry.Id, petrov.Id);

        Assert.Single(await clients.GetCarsAsync(ivanov.Id));
        Assert.Equal(camry.Id, Assert.Single(await clients.GetCarsAsync(petrov.Id)).Id);
        // Owners come in the order the car had them: the first owner, then the new one.
        Assert.Equal(["Иванов Иван", "Петров Пётр"], (await cars.GetOwnersAsync(camry.Id)).Select(o => o.ClientName));
    }

    [Fact]
    public async Task A_second_client_with_the_same_phone_is_pointed_out()
    {
        await using var shop = await TestHost.StartAsync();
        var clients = shop.Get<ClientService>();
        await clients.SaveAsync(Person("Иванов Иван", "+7 912 345-67-89"));

        // The same number in another format is reported with the name of the client who has it,
        // and another number finds nobody.
        Assert.Equal(["Иванов Иван"], await clients.FindSamePhoneAsync(0, "8 (912) 345 67 89"));
        Assert.Empty(await clients.FindSamePhoneAsync(0, "8 912 000-00-00"));
    }

    [Fact]
    public async Task A_plate_of_another_clients_car_offers_the_change_of_owner()
    {
        await using var shop = await TestHost.StartAsync();
        var clients = shop.Get<ClientService>();
        var cars = shop.Get<CarService>();
        var ivanov = await clients.SaveAsync(Person("Иванов Иван", "+7 912 345-67-89"));
        var petrov = await clients.SaveAsync(Person("Петров Пётр", "8 900 111-22-33"));
        var camry = await cars.SaveAsync(Car("Toyota", "Camry", "М777РУ66"), ivanov.Id);

        // The plate is typed with spaces and in lower case, yet it is taken as the same car. The
        // exception carries the car's id and its owner's name.
        var occupied = await Assert.ThrowsAsync<CarBelongsToAnotherClientException>(
            () => cars.SaveAsync(Car("Toyota", "Camry", "м 777 ру 66"), petrov.Id));
        Assert.Equal(camry.Id, occupied.CarId);
        Assert.Equal("Иванов Иван", occupied.OwnerName);
    }

    [Fact]
    public async Task Change_of_owner_refused_for_the_typed_plate_leaves_the_car_with_its_owner()
    {
        await using var shop = await TestHost.StartAsync();
        var clients = shop.Get<ClientService>();
        var cars = shop.Get<CarService>();
        var ivanov = await clients.SaveAsync(Person("Иванов Иван", "+7 912 345-67-89"));
        var petrov = await clients.SaveAsync(Person("Петров Пётр", "8 900 111-22-33"));
        var camry = await cars.SaveAsync(Car("Toyota", "Camry", "М777РУ66"), ivanov.Id);
        await cars.SaveAsync(Car("Kia", "Rio", "А123ВС96"), petrov.Id);

        // The typed plate belongs to the new owner's other car, so the change of owner is refused
        // and the owner history stays as it was.
        await Assert.ThrowsAsync<ServiceException>(() => cars.TransferAndUpdateAsync(camry.Id, petrov.Id, Car("", "", "А123ВС96")));
        Assert.Equal(["Иванов Иван"], (await cars.GetOwnersAsync(camry.Id)).Select(o => o.ClientName));
    }

    [Fact]
    public async Task Calls_from_an_unknown_then_a_known_number_land_in_the_journal_with_the_caller()
    {
        await using var shop = await TestHost.StartAsync();
        var calls = shop.Get<CallLogService>();
        var now = shop.Get<VelvoRix.Data.IClock>().Now;

        // A call from a number no client has, recorded before the client below exists.
        await calls.RecordAsync(new CallReport("a1", CallDirection.Incoming, "+79001112233", now, false, 0, true));
        var ivanov = await shop.Get<ClientService>().SaveAsync(Person("Иванов Иван", "+7 912 345-67-89"));
        // A call from the client's number in another format, recorded a minute later.
        await calls.RecordAsync(new CallReport("a2", CallDirection.Incoming, "89123456789", now.AddMinutes(1), true, 40, true));

        Assert.Null((await calls.CallerAsync("+79001112233")).Client);
        Assert.Equal(ivanov.Id, (await calls.CallerAsync("+7 912 345 67 89")).Client?.Id);
        var journal = await calls.ListAsync(now.AddHours(-1), now.AddHours(1));
        // The journal comes newest first: the later call belongs to the client, and the earlier
        // one has no client.
        Assert.Equal([ivanov.Id, null], journal.Select(c => c.ClientId));
        Assert.True(journal[1].Missed);
        // The Missed filter returns only the earlier, unknown call.
        Assert.Equal(journal[1].Call.Id, Assert.Single(await calls.ListAsync(now.AddHours(-1), now.AddHours(1), CallKind.Missed)).Call.Id);
    }
}

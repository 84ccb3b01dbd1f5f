/*
 * Inserts one customer, reads its row back by the returned id and prints its address, then saves
 * that id as a text setting and prints what is read back.
 */
using System;
using System.Data;

namespace eWindykator.Dao.Example
{
    /// <summary>
    /// Przyklad uzycia biblioteki: dodaje kontrahenta, czyta jego karte, zapisuje i czyta ustawienie globalne
    /// </summary>
    class Program
    {
        static void Main()
        {
            DaoCustomer customers = new DaoCustomer();
            int id = customers.InsertCustomer(null, "Przykład", "Przykład Sp. z o.o.", "5250001009", "012345678", "PLN", "PL", 0, -1, -1,
                "Prosta", "", "12", "00-850", "Warszawa", "Polska", "22 123 45 67", "", "biuro@przyklad.pl", "przyklad");
            // The id returned by the insert is the lookup key; each column named below must exist
            // in the row, or the indexer throws.
            DataRow card = customers.GetCustomerDetails(null, id);
            Console.WriteLine("Kontrahent {0}: {1}, {2} {3}, {4} {5}, NIP {6}",
                id, card["FULL_NAME"], card["STREET"], card["BUILDING_NUMBER"], card["ZIPCODE"], card["PLACE"], card["TAXID"]);

            DaoGlobalSettings settings = new DaoGlobalSettings();
            // The same fixed key is read back on the next line.
            settings.InsertOrUpdateSettingItem("OSTATNI_KONTRAHENT", id.ToString());
            Console.WriteLine("Ustawienie OSTATNI_KONTRAHENT = {0}", settings.GetSettingItemDb(null, "OSTATNI_KONTRAHENT"));
        }
    }
}

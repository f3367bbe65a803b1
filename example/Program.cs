/*
 * Builds one nested change set for a company with its phones, addresses, e-mail and people, then
 * sends it to Companies.Create and reads every record back from the first token. It then updates
 * and deletes the same company and prints each result tree. The Change helper turns alternating
 * name and value arguments into a DataChange, and List wraps child changes for a collection key.
 * The three top-level changes are appended to one TransactionList and picked out by index 0, 1 and
 * 2, so each must be added before it is used.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using Sage.STO.WebServices.DataObjects;
using Sage.STO.WebServices.Framework;

/// <summary>
/// Creates a company with its phones, addresses, e-mail and people, reads it back, updates it and
/// deletes it, printing each result.
/// </summary>
class Program
{
    static void Main()
    {
        // Logger writes through Trace, and this filter passes only warnings and errors to the
        // console, so messages from Logger.Debug (TraceInformation) are not shown.
        Trace.Listeners.Add(new ConsoleTraceListener { Filter = new EventTypeFilter(SourceLevels.Warning) });
        Companies companies = new Companies("admin", "secret", "Example Company Data");

        // Entries are read back by position below, so the order of the three Add calls has to
        // match the indexes 0, 1 and 2.
        TransactionList transactions = new TransactionList();
        // Each collection key such as "phones" holds a list with one group change, whose own list
        // under the singular key ("phone") holds the items. Phones and e-mail use
        // CreateTransaction while addresses and people use Add, but Add is an alias of
        // CreateTransaction in the enum, so both send the same value.
        transactions.TransactionsList.Add(Change("Company", ERPTransactionActionEnum.Add,
            "Name", "Northwind Traders", "ForeignID", "C-1", "Currency", "CAD", "WebAddress", "www.northwind.example",
            "phones", List(Change("phones", ERPTransactionActionEnum.Add, "phone", List(
                Change("phone", ERPTransactionActionEnum.CreateTransaction, "type", "Business", "areacode", "604", "number", "555-0100"),
                Change("phone", ERPTransactionActionEnum.CreateTransaction, "type", "Fax", "areacode", "604", "number", "555-0101")))),
            "addresses", List(Change("addresses", ERPTransactionActionEnum.Add, "address", List(
                Change("address", ERPTransactionActionEnum.Add, "PrimaryAddress", true, "AddressLine1", "12 Harbour Street", "AddressCity", "Vancouver", "AddressPostCode", "V6B 1A1"),
                Change("address", ERPTransactionActionEnum.Add, "Type", "Shipping", "AddressLine1", "3 Dock Road", "AddressCity", "Richmond")))),
            "emails", List(Change("emails", ERPTransactionActionEnum.Add, "email", List(
                Change("email", ERPTransactionActionEnum.CreateTransaction, "type", "Business", "EmailAddress", "info@northwind.example")))),
            "people", List(Change("people", ERPTransactionActionEnum.Add, "person", List(
                Change("person", ERPTransactionActionEnum.Add, "ForeignID", "P-1", "FirstName", "Anne", "LastName", "Dodsworth", "PrimaryPerson", true, "Title", "Buyer"),
                Change("person", ERPTransactionActionEnum.Add, "ForeignID", "P-2", "FirstName", "Bartholomew", "LastName", "Fitzwilliam-Worthington"))))));

        // The ERPID of this result is reused as the LocalID of the update and the delete below, so
        // they act on the record just created.
        ERPTransactionResult created = companies.Create(transactions.TransactionsList[0], new CrudParameters("C-1", string.Empty));
        Print(created, "");

        Console.WriteLine("Read back:");
        // FIRSTTOKEN asks for every record from the start rather than only those changed after an
        // earlier token.
        foreach (ERPData data in companies.GetChanges(SageStoDataWrapper.FIRSTTOKEN).DataList)
        {
            Console.WriteLine("  Token = {0}", data.Token);
            Print(data.DataList, "  ");
        }

        // The address to delete is named by the company id plus a type suffix, the form in which
        // the tests expect address ids, for example "-Street".
        transactions.TransactionsList.Add(Change("Company", ERPTransactionActionEnum.Update, "LocalID", created.ERPID, "WebAddress", "www.northwind-traders.example",
            "addresses", List(Change("addresses", ERPTransactionActionEnum.Update, "address", List(
                Change("address", ERPTransactionActionEnum.Delete, "LocalID", created.ERPID + "-Shipping"))))));
        // A CrudParameters made with no arguments is passed here, unlike the create call, which
        // passed the foreign id.
        Print(companies.Update(transactions.TransactionsList[1], new CrudParameters()), "");

        transactions.TransactionsList.Add(Change("Company", ERPTransactionActionEnum.Delete, "LocalID", created.ERPID));
        Print(companies.Delete(transactions.TransactionsList[2]), "");
    }

    /// <summary>
    /// Values must come in name and value pairs. An odd count makes values[i + 1] read past the end
    /// and throw, and a name that is not a string fails the cast.
    /// </summary>
    static DataChange Change(string entity, ERPTransactionActionEnum action, params object[] values)
    {
        DataChange change = new DataChange(entity, action);
        for (int i = 0; i < values.Length; i += 2)
        {
            change.ChangeList.Add((string)values[i], values[i + 1]);
        }
        return change;
    }

    static List<DataChange> List(params DataChange[] changes)
    {
        return new List<DataChange>(changes);
    }

    /// <summary>
    /// Recurses into GetSubResults, adding two spaces of indent per level, so nested phone, address
    /// and person results print under their company.
    /// </summary>
    static void Print(ERPTransactionResult result, string indent)
    {
        Console.WriteLine("{0}{1} {2}: {3} {4} ({5})", indent, result.Action, result.Name, result.Status, result.ERPID, result.Message);
        foreach (ERPTransactionResult subResult in result.GetSubResults())
        {
            Print(subResult, indent + "  ");
        }
    }

    /// <summary>
    /// Any enumerable value other than a string is treated as a list of nested ERPData records,
    /// such as phones or people. Strings are excluded because they are enumerable too. An element
    /// that is not an ERPData would throw in the foreach cast.
    /// </summary>
    static void Print(Dictionary<string, object> values, string indent)
    {
        foreach (KeyValuePair<string, object> value in values)
        {
            if (value.Value is IEnumerable && !(value.Value is string))
            {
                Console.WriteLine("{0}{1}:", indent, value.Key);
                foreach (ERPData item in (IEnumerable)value.Value)
                {
                    Print(item.DataList, indent + "    ");
                    // A blank line separates consecutive nested records.
                    Console.WriteLine();
                }
            }
            else
            {
                Console.WriteLine("{0}{1} = {2}", indent, value.Key, value.Value);
            }
        }
    }
}

/*
 * Builds two Person objects that refer to each other and writes the graph with the library's
 * BinaryFormatter to the file named by the first argument, or to example.bin. It then reads the
 * file back and prints both people and the friend's friend, so the output shows whether the cycle
 * came back.
 */
using System;
using System.IO;
using TalraZo.System.Runtime.Serialization.Formatters.Binary;

[Serializable]
public class Person
{
    public string Name;
    public int Age;
    public Person Friend;
}

public static class Program
{
    public static int Main(string[] args)
    {
        string path = args.Length > 0 ? args[0] : "example.bin";
        var alice = new Person { Name = "Alice", Age = 30 };
        var bob = new Person { Name = "Bob", Age = 25, Friend = alice };
        alice.Friend = bob; // a cycle

        BinaryFormatter formatter;
        try
        {
            // The constructor can throw. The catch prints the message and still exits with 0, so a
            // refused formatter does not count as a failed run.
            formatter = new BinaryFormatter();
        }
        catch (Exception e)
        {
            Console.WriteLine("Refused: " + e.Message);
            return 0;
        }

        using (var file = File.Create(path))
            formatter.Serialize(file, alice);
        Console.WriteLine("Wrote " + new FileInfo(path).Length + " bytes to " + path);

        Person read;
        using (var file = File.OpenRead(path))
            read = (Person)formatter.Deserialize(file);
        // Reading read.Friend.Friend needs the cycle to have been restored; a null Friend on
        // either step would throw here.
        Console.WriteLine("Read: " + read.Name + " (" + read.Age + "), friend " + read.Friend.Name
            + " (" + read.Friend.Age + "), whose friend is " + read.Friend.Friend.Name);
        return 0;
    }
}

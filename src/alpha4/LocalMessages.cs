/*
 * Keeps one shared message store in memory and merges JSON documents received from peers into it.
 * Parse deserializes a document, logs it and folds its messages into the store under a lock.
 * Entries already present win over incoming ones with the same key. Serialize turns the whole
 * store back into JSON for peers that ask for it. Value lets callers read the store or replace it
 * whole.
 */
using Newtonsoft.Json;

namespace Alpha4;

public static class LocalMessages
{
    
    
    /// <summary>
    /// Guards both the wholesale replacement in the Value setter and the merge in Parse, so the two
    /// cannot interleave.
    /// </summary>
    private static object _lock = new object();
    
    /// <summary>
    /// Starts as an empty root with status "ok", so Serialize and the GET endpoint have something
    /// to return before any peer answers.
    /// </summary>
    private static Messages.RootObject _messages = new Messages.RootObject();

    public static Messages.RootObject Value
    {
        get => _messages;
        set
        {
            lock (_lock)
            {
                _messages = value;
            }
        }
    }
    
    /*Receives json string and decodes it into alpha4object, returning null on error*/
    public static Messages.RootObject? Parse(String json, int attempt = 0)
    {
        try
        {
            // A document that cannot be deserialized throws, and the catch block below retries it.
            Messages.RootObject? alpha4object = Newtonsoft.Json.JsonConvert.DeserializeObject<Messages.RootObject>(json);

            System.Console.WriteLine("PARSER ------ Status: " + alpha4object.Status);

            System.Console.WriteLine($"PARSER ------ Number of messages: {alpha4object.Messages.Count}");

            lock (_lock)
            {
                // Concat followed by GroupBy and First keeps the earlier occurrence of each key.
                // For example, a store {"1":A} merged with an incoming {"1":B,"2":C} becomes
                // {"1":A,"2":C}.
                _messages.Messages = _messages.Messages
                    .Concat(alpha4object.Messages)
                    .GroupBy(kvp => kvp.Key)
                    .ToDictionary(group => group.Key, group => group.First().Value);
            }
            
            return alpha4object;
        }
        catch (Exception exception)
        {
            // Attempts run from 0 to 4, so a document is tried five times in all, with up to four
            // closing braces appended, before null is returned.
            if (attempt > 3)
            {
                Console.WriteLine("PARSER ------ Error deserializing JSON: " + exception.Message + " " + json);
                return null;
            }

            // Each retry appends one "}", so input that was cut off before its closing braces can
            // still parse.
            return Parse(json + "}", attempt +1);
        }
    }

    /*Encodes alpha4Object into json string. Null if error or is not working correctly.*/
    public static string Serialize()
    {
        try
        {
            // Serializes the live store object, not a copy, so the result reflects any merge that
            // has already finished.
            return Newtonsoft.Json.JsonConvert.SerializeObject(_messages);
        }
        catch (Exception exception)
        {
            Console.WriteLine("Error deserializing JSON: " + exception.Message);
            // Callers get null on failure; HandleClientAsync passes this result straight to
            // Encoding.GetBytes.
            return null;
        }
    }
}

// framework_library's example: what the web application does at its start and on one request.
using System;
using framework_library;

class Program
{
    static int Main()
    {
        // At the start: the .env of the program's folder (found from where it runs) into the environment.
        EnvBootstrap.Load(AppDomain.CurrentDomain.BaseDirectory);
        Console.WriteLine("settings from " + EnvBootstrap.LoadedPath);

        // On a request: two dispatches saved in one transaction, then read back.
        var engine = new dynamicInteraction();
        var save = new oInteraction { interactionType = enums.InteractionType.Insert, interType = typeof(oDispatch), identityField = "recId" };
        save.interObjects.Add(new oDispatch
        {
            type = (int)enums.CommunicationType.Email, status = (int)enums.CommunicationStatus.Success, dateSent = DateTime.Now,
            subject = "Welcome", message = "Thanks for signing up.", sender = "noreply@example.com", recipient = "ann@example.com",
        });
        save.interObjects.Add(new oDispatch
        {
            type = (int)enums.CommunicationType.SMS, status = (int)enums.CommunicationStatus.NotSent,
            subject = "Reminder", message = "Your appointment is tomorrow.", sender = "+27820000000", recipient = "+27821234567",
        });
        engine.ProcessInteraction(save, isTransactional: true);

        var read = engine.ProcessInteraction(new oInteraction
        {
            interactionType = enums.InteractionType.Select, interType = typeof(oDispatch), identityField = "recId", orderClause = "recId",
        });
        if (!save.interSucess || !read.interSucess)
        {
            Console.WriteLine("failed: " + string.Join("; ", save.interExceptions) + string.Join("; ", read.interExceptions));
            return 1;
        }
        foreach (oDispatch dispatch in read.interList)
            Console.WriteLine($"dispatch {dispatch.recId}: {(enums.CommunicationType)dispatch.type} to {dispatch.recipient}, " +
                              $"\"{dispatch.subject}\", {(enums.CommunicationStatus)dispatch.status}");

        // A value for a URL, encrypted and decrypted.
        var crypto = new encryption("example-key");
        var encrypted = crypto.encryptValue("recId=1&view=dispatch");
        Console.WriteLine("encrypted: " + encrypted);
        Console.WriteLine("decrypted: " + crypto.decryptData(encrypted));
        return 0;
    }
}

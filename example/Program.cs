/*
 * Downloads a file over TFTP and decrypts it into an XML config. It then prints every option under
 * one node as "name = value", sorted ascending. The five arguments are host, port, remote file,
 * password and node path; too few arguments, or any exception, print a message and return 1.
 */
using System;
using System.IO;
using AESlib;
using TFTPlib;
using XMLconfigLib;

// Downloads an encrypted config over TFTP, decrypts it and prints the options of one section.
class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 5)
        {
            Console.WriteLine("usage: Example <host> <port> <remoteFile> <password> <nodePath>");
            return 1;
        }

        try
        {
            // Only the file name of the remote path is kept, so "cfg/a.enc" is saved as a.enc in
            // the working directory and decrypted into a.enc.xml.
            string encryptedFile = Path.GetFileName(args[2]);
            string xmlFile = encryptedFile + ".xml";

            TFTPclient client = new TFTPclient();
            client.connect(args[0], TFTPtransferMode.modeType.Binary, int.Parse(args[1]), 3);
            client.getFile(args[2], encryptedFile);
            Console.WriteLine(client.bytesTransmitted + " bytes received");
            client.close();

            new AESprovider(encryptedFile, xmlFile, args[3]).decrypt();

            XMLconfig config = new XMLconfig(xmlFile, args[4]);
            foreach (string name in config.getNodeList(config.nodePath, XMLconfig.SortDirection.Ascending))
            {
                Console.WriteLine(name + " = " + config.getValue(name));
            }
            return 0;
        }
        catch (Exception e)
        {
            Console.WriteLine("Error: " + e.Message);
            return 1;
        }
    }
}

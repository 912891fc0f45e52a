using System;

Console.WriteLine("Hellmets example");

// Oyunun exe'si yerine gecen kucuk program (stand-in): asil oyun bir motor oyunu, burada yeniden yazilmaz.
// Baslatilinca calisma klasorunu started.txt'ye yazar ve biter.
using System;
using System.IO;

class Game
{
    static void Main()
    {
        File.WriteAllText("started.txt", Environment.CurrentDirectory + Environment.NewLine);
    }
}

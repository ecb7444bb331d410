/*
 * Plain data holders for a product group, a document category and a warehouse, each pairing a
 * numeric identifier with a name or symbol and holding no logic beyond storing those values.
 */
namespace modul_melratra
{
    public class GrupaTw
    {
        public int Id { get; set; }
        public string Nazwa { get; set; }
    }
    /// <summary>
    /// Klasa właściwości kategorii dokumentu.
    /// </summary>
    public class KategoriaDokumentu
    {
        public int ID { get; set; }
        public string Nazwa { get; set; }
        /// <summary>
        /// Defaults to ID -1 and an empty name rather than leaving the name null.
        /// </summary>
        public KategoriaDokumentu()
        {
            this.ID = -1;
            this.Nazwa = "";
        }
        public KategoriaDokumentu(int id , string nazwa)
        {
            this.ID = id;
            this.Nazwa = nazwa;
        }
    }
    /// <summary>
    /// Klasa właściwości magazynu.
    /// </summary>
    public class Magazyn
    {
        public string Symbol { get; set; }
        public int Id { get; set; }
        public Magazyn(string symbol,int id)
        {
            Symbol = symbol;
            Id = id;
        }

    }
}

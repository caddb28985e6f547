// Stand-in for the outside receiver-interface library Agilent.ModularInstruments.Receiver: the
// fixture loss interface that the project's FixtureLossTable implements.
namespace Agilent.ModularInstruments.Receiver
{
    public interface IFixtureLoss
    {
        bool Enabled { get; set; }
        string TableName { get; set; }

        bool GetOffset(double Frequency, out double Offset);
        bool GetOffsetList(double startFrequency, double frequencyStep, int nPoints, ref object flatnessArray);
        string Load(string filePath);
        void Save(string filePath);
        void SetTable(string tableName, double[] frequency, double[] offset);
        void GetTable(out string tableName, out double[] frequency, out double[] offset);
        bool GetTableValue(int index, out double offset);
        void Clear();
        void ClearAll();
    }
}

using System.Linq;

namespace IntelHexFormatReader.Model
{
    /// <summary>
    /// Intel HEX record type.
    /// </summary>
    public enum RecordType
    {
        /// <summary>
        /// Data.
        /// </summary>
        Data = 0, // (DATA) contains data and 16-bit starting address for the data. The byte 
                  // count specifies number of data bytes in the record.

        /// <summary>
        /// End of file.
        /// </summary>
        EndOfFile, // (EOF) must occur exactly once per file in the last line of the file. The byte 
                   // count is 00 and the data field is empty.

        /// <summary>
        /// Extended segment address.
        /// </summary>
        ExtendedSegmentAddress, // Extended segment address record (ESA) the data field contains the 
                                // upper 4 bits of the 20-bit segment base address. The lower four bits are 0. 
                                // The segment base address is added to the 16 bit address from the data record 
                                // to form the actual address of the data bytes. The byte count is always 02, and 
                                // the starting address is 0000.

        /// <summary>
        /// Start segment address.
        /// </summary>
        StartSegmentAddress, // Start segment address record (SSA) either appears once or not at all in a 
                             // file. If it appears, it must appear as the second record in the file, 
                             // immediately after the byte count record. For processors using CS:IP 
                             // for program counter, the SSA record specifies the beginning execution 
                             // address. The byte count is always 04, address is ignored.
                             // Data holds the CS:IP address.

        /// <summary>
        /// Extended linear address.
        /// </summary>
        ExtendedLinearAddress, // (ELA) contains the upper 16 bits of the 32-bit address; the 16 lower 
                               // bits are 0. These 16-bits are added to the 16-bit address specified in Data 
                               // for these bytes. The byte count is always 02, and the starting 
                               // address is 0000.

        /// <summary>
        /// Start linear address.
        /// </summary>
        StartLinearAddress, // (SLA) either appears once or not at all in a file. If it appears, it 
                            // must appear as the second record in the file, immediately after the byte 
                            // count record. For 386 and 486 and Pentium processors using EIP for a 
                            // program counter, the Start Linear Address Record specifies the 32-bit starting 
                            // execution address. The byte count is always 04 and the starting 
                            // address is 0000.
    }
}

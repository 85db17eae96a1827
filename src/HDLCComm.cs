/*
 * Sends and receives byte messages over a TCP connection with HDLC-style framing: each message is
 * enclosed in 0x7E flags, and any 0x7E or 0x7D in the payload is sent as 0x7D followed by 0x5E or
 * 0x5D. ReceiveMessage undoes this, reading one byte at a time until a closing flag. Lock and
 * Unlock let one thread claim the object by storing its managed thread id, with -1 meaning free.
 */
using System;
using System.Text;
using System.Threading;
using System.Net.Sockets;
using System.IO;

namespace Oblelix{
    public class HDLCComm{
        private TcpClient tcpc;
        private int locking_id;
        public HDLCComm(TcpClient t){
            tcpc = t;
            locking_id = -1;
        }
        /// <summary>
        /// The check and the set are one atomic step, and Unlock clears it only for the
        /// thread that holds it.
        /// </summary>
        public bool Lock(){
            int id = Thread.CurrentThread.ManagedThreadId;
            // Succeeds only when the value is -1, so a second call from the holding thread also
            // returns false.
            return Interlocked.CompareExchange(ref locking_id, id, -1) == -1;
        }
        public void Unlock() { Interlocked.CompareExchange(ref locking_id, -1, Thread.CurrentThread.ManagedThreadId); }
        public void SendMessage(string s){
            SendMessage(Encoding.ASCII.GetBytes(s));
        }
        public void SendMessage(byte[] b){
            MemoryStream ms = new MemoryStream();
            ms.WriteByte(0x7E);
            byte bt=0x00;
            // Example: payload 41 7E is sent as 7E 41 7D 5E 7E, and an empty payload as 7E 7E.
            for(int i=0;i<=b.Length-1;i++){
                bt=b[i];
                if(bt==0x7E){
                    ms.WriteByte(0x7D);
                    ms.WriteByte(0x5E);
                }else if(bt==0x7D){
                    ms.WriteByte(0x7D);
                    ms.WriteByte(0x5D);
                }
                else{
                    ms.WriteByte(bt);
                }
            }
            ms.WriteByte(0x7E);
            ms.Position=0;
            byte[] dta = new byte[ms.Length];
            ms.Read(dta,0,dta.Length);
            tcpc.GetStream().Write(dta,0,dta.Length);
        }
        public Stream ReceiveMessage(){
            BinaryWriter bw = new BinaryWriter(new MemoryStream());
            try{
                byte bt;
                byte last=0x00;
                byte b=0;
                bool first = true;
                bool ret = false;
                
                while(ret==false){
                    b = 0;
                    bt = last;
                    // At end of stream ReadByte returns -1, and the checked cast then throws
                    // OverflowException, which the catch turns into a null result.
                    last = checked((byte)tcpc.GetStream().ReadByte());
                    if(last==0x7E){
                        if(first==false){
                            ret=true;
                            break;
                        }else{
                            first = false;
                        }
                    }else if((bt==0x7D)&&(last==0x5E)){
                        b = 0x7E;
                        bw.Write(b);
                    }else if((bt==0x7D)&&(last==0x5D)){
                        b = 0x7D;
                        bw.Write(b);
                    }else if(last!=0x7D){
                        b=last;
                        bw.Write(b);
                    }
                }
                // Rewound so the caller reads the payload from the start.
                bw.BaseStream.Position=0;
                return bw.BaseStream;
            }catch(Exception e){
                Console.WriteLine(e.Message);
                return null;
            }
        }
    }
}

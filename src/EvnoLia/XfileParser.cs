/*
 * Helpers for DirectX .x files: find_template lists the direct children of a file or data object
 * whose template GUID matches, and write_template copies a data object's raw bytes into a save
 * object or save-data node as a new child of the same template type.
 */
using System;
using System.Collections.Generic;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace EvnoLia
{
    public class XfileParser
    {
        // root_data の子から、指定した GUID を持つ XFileData 配列を返す。
        public static XFileData[] find_template(XFileData root_data, Guid guid)
        {
            List<XFileData> lstRet = new List<XFileData>();
            // Only direct children are checked, not deeper descendants; no match gives an empty
            // array.
            for (int i = 0; i < root_data.NumberChildren; i++)
            {
                XFileData cur_data = root_data.GetChild(i);
                if (cur_data.Type == guid)
                {
                    lstRet.Add(cur_data);
                }
            }
            return lstRet.ToArray();
        }

        // root_data の子から、指定した GUID を持つ XFileData 配列を返す。
        public static XFileData[] find_template(XFile root_data, Guid guid)
        {
            List<XFileData> lstRet = new List<XFileData>();
            for (int i = 0; i < root_data.NumberChildren; i++)
            {
                XFileData cur_data = root_data.GetChild(i);
                if (cur_data.Type == guid)
                {
                    lstRet.Add(cur_data);
                }
            }
            return lstRet.ToArray();
        }

        // xof_save_object :    保存先のオブジェクト
        // xof_parent_data :     保存元のオブジェクト
        public static XFileSaveData write_template(
            ref XFileSaveObject xof_save_object,
            XFileData xof_parent_data
            )
        {
            // Lock exposes the object's data, which is read into a new buffer and unlocked before
            // the copy is added.
            GraphicsStream pStream = xof_parent_data.Lock();
            byte[] pbuf = new byte[pStream.Length];
            pStream.Read(pbuf, 0, pbuf.Length);
            xof_parent_data.Unlock();

            // Only this object's own data is copied, unnamed and with an empty GUID; its children
            // must be written separately, as TextureReplacer does.
            return xof_save_object.AddDataObject(xof_parent_data.Type, string.Empty, Guid.Empty, pbuf);
        }

        public static XFileSaveData write_template(
            ref XFileSaveData xof_parent_save_data,
            XFileData xof_parent_data
            )
        {
            GraphicsStream pStream = xof_parent_data.Lock();
            byte[] pbuf = new byte[pStream.Length];
            pStream.Read(pbuf, 0, pbuf.Length);
            xof_parent_data.Unlock();

            return xof_parent_save_data.AddDataObject(xof_parent_data.Type, string.Empty, Guid.Empty, pbuf);
        }
    }
}

/*
 * Finds a QR code in a colour image, stretches a second image to the code's bounding box, pastes
 * it over that area and saves the result to a new file. The return value is 1 on success, 0 when
 * no code is found, and 2 when reading, pasting or saving fails.
 */
using OpenCvSharp;
using System;
using System.Collections.Generic;

namespace Watermark
{
    class MyCV
    {
        /// <summary>
        /// 把二维码贴入指定图片
        /// </summary>
        /// <param name="soursimgPath">源图片（大图）</param>
        /// <param name="waterPath">水印图片（小图）</param>
        /// <param name="saveinPath">保存文件</param>
        public static int waterSave(string soursimgPath, string waterPath, string saveinPath)
        {
            try
            {
                using (Mat soursImg = new Mat(soursimgPath, ImreadModes.Color))
                using (Mat waterImg = new Mat(waterPath, ImreadModes.Color))
                {
                    QRCodeDetector qc = new QRCodeDetector();
                    Point2f[] vertices;
                    qc.Detect(soursImg, out vertices); //识别到图片中的二维码


                    // Fewer than four corner points is treated as no QR code found.
                    if (vertices.Length <= 3) { return 0; }    //未识别到二维码
                    //直接从图片矩阵按照大小截取二维码大小 ，并且把水印二维码 覆盖上去
                    double width = vertices[1].X - vertices[0].X;
                    // Corners (10,20), (110,20) and (110,120) give a 100×100 box at (10,20).
                    double height = vertices[2].Y - vertices[0].Y;

                    Rect myRect = new Rect((Point)vertices[0], new Size(width, height));
                    // Resizing in place makes the watermark exactly the size of the box, which
                    // CopyTo needs.
                    Cv2.Resize(waterImg, waterImg, myRect.Size);

                    // The region shares pixels with soursImg, so the copy below changes the image
                    // that is saved. A box that falls outside the image throws, and the catch
                    // returns 2.
                    Mat image_Roi = new Mat(soursImg, myRect);//在image图像中截取矩阵rect范围的区域
                    waterImg.CopyTo(image_Roi);//将logo复制到大图中限定的范围

                    if (!soursImg.SaveImage(saveinPath))
                    {
                        return 2;   //写入文件异常
                    }

                    return 1;
                }

            }
            catch (Exception )
            {
                return 2;    //读取文件异常
            }

        }
    }
}
